using System;
using DesktopApplication.Common;
using DesktopApplication.Common.Models;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Net;

namespace DesktopApplication.FirmwareUpgrade.Model
{
    /// <summary>
    /// Helper class that get data out from cloud 
    /// </summary>
    public static class FirmwareVersionCloudCheck
    {
        /// <summary>
        /// The firmware store's address, the appSettings value CloudPublicStoragePath; both the
        /// version check and the download build their addresses from it.
        /// </summary>
        public static string CloudPublicStoragePath
        {
            get { return Utility.GetAppSettingSection("CloudPublicStoragePath"); }
        }

        /// <summary>
        /// Get latest firmware metadata from cloud 
        /// </summary>
        /// <param name="instrument"></param>
        /// <returns></returns>
        public static MiniLobsterFirmwareInfo GetLatestCloudFirmwareInfo(Instrument instrument)
        {
            // Stays null when there is no internet connection, so callers get null both when
            // offline and when the fetch fails.
            var firmwareMetaData = default(MiniLobsterFirmwareInfo);
            try
            {
                if (Utility.CheckForInternetConnection())
                {
                    // The path is built from instrument name and model, e.g. Name "A", Model "B"
                    // gives ".../public/A/B/FirmwareInfo.xml".
                    var cloudFile = CloudPublicStoragePath + instrument.Name + "/" + instrument.Model + "/FirmwareInfo.xml";
                    var serializer = new XmlSerializer(typeof(MiniLobsterFirmwareInfo));
                    //reading from url
                    using (WebClient wc = new WebClient())
                    {
                        Stream stream = wc.OpenRead(cloudFile);
                        // DTD processing is prohibited and no resolver is set, so the downloaded
                        // XML cannot pull in external entities or documents. Disposing the reader
                        // closes the response stream.
                        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = true };
                        using (var reader = XmlReader.Create(stream, settings))
                        {
                            firmwareMetaData = (MiniLobsterFirmwareInfo) serializer.Deserialize(reader);
                        }
                    }
                }

                return firmwareMetaData;
            }
            catch (Exception e)
            {
                // Any failure (network, HTTP or bad XML) is logged under the instrument name and
                // reported as null, not thrown.
                Utility.LogError(e.Message, instrument.Name);
                return null;
            }
        }
    }
}

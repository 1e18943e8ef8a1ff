/*
 * Shape of the FirmwareInfo.xml metadata that FirmwareVersionCloudCheck deserializes: Version is a
 * root attribute, the other four values are child elements, and the root element takes the class
 * name.
 */
using System.Xml.Serialization;

namespace DesktopApplication.FirmwareUpgrade.Model
{
    /// <summary>
    /// Mini Lobster Firmware 
    /// </summary>
    public class MiniLobsterFirmwareInfo
    {
        [XmlAttribute("Version")]
        public string Version { get; set; }

        [XmlElement("Instrument")]
        public string Instrument { get; set; }

        [XmlElement("Model")]
        public string Model { get; set; }

        [XmlElement("FirmwareVer")]
        public string FirmwareVer { get; set; }

        [XmlElement("FirmwareFilename")]
        public string FirmwareFilename { get; set; }
    }
}

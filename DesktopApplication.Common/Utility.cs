using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Xml.Serialization;

namespace DesktopApplication.Common
{
    /// <summary>
    /// Helpers shared by the modules: XML files, application settings, logging and the network
    /// check.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Writes obj as XML of the given type to path; false, and an error logged, when that
        /// fails.
        /// </summary>
        public static bool XMLWrite(object obj, Type type, string path)
        {
            try
            {
                using (var writer = new StreamWriter(path))
                {
                    new XmlSerializer(type).Serialize(writer, obj);
                }
                return true;
            }
            catch (Exception exception)
            {
                LogError(exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads an object of type T from the XML file at path.
        /// </summary>
        public static T XMLLoad<T>(string path)
        {
            using (var reader = new StreamReader(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>
        /// The appSettings value of key in the application's configuration file; null when absent.
        /// </summary>
        public static string GetAppSettingSection(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        public static void LogError(string message)
        {
            Trace.TraceError(message);
        }

        public static void LogError(string message, string instrumentName)
        {
            Trace.TraceError("[{0}] {1}", instrumentName, message);
        }

        public static void LogInfo(string message)
        {
            Trace.TraceInformation(message);
        }

        public static void LogInfo(string message, string instrumentName)
        {
            Trace.TraceInformation("[{0}] {1}", instrumentName, message);
        }

        /// <summary>
        /// Whether any network connection is up.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}

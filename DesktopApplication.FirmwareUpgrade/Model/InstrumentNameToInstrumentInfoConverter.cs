/*
 * Builds instrument-specific info objects by reflection: the name picks a type from a fixed table,
 * a fresh instance comes back as object, and GetObject casts it to the caller's type.
 */
using System;
using System.Collections.Generic;

namespace DesktopApplication.FirmwareUpgrade.Model
{
    public class InstrumentNameToInstrumentInfoConverter
    {
        private static readonly Dictionary<string, Type> r_instrumentInfoDictionary = new Dictionary<string, Type>()
        {
            { "CrossLabCS", typeof(CrossLabCSInfo) },
            { "GasCleanSensor", typeof(GasCleanSensorInfo) }
        };

        /// <summary>
        /// A new interpreter of the type keyed by the instrument name.
        /// </summary>
        public static object ConvertStringValueToPredefinedDataType(string value)
        {
            // Unknown or differently cased names throw KeyNotFoundException.
            return Activator.CreateInstance(r_instrumentInfoDictionary[value]);
        }

        public static T GetObject<T>(object obj)
        {
            return (T)obj;
        }
    }
}

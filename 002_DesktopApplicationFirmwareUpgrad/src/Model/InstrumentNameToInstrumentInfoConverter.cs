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
        /// The lookup key is the given value with "Info" appended.
        /// </summary>
        public static object ConvertStringValueToPredefinedDataType(string value)
        {
            var type_name = String.Format("{0}Info", value);
            return Convert.ChangeType(value, r_instrumentInfoDictionary[type_name]);
        }

        /// <summary>
        /// A direct cast, so a mismatched type throws InvalidCastException.
        /// </summary>
        public static T GetObject<T>(object obj)
        {
            return (T)obj;
        }
    }
}

using System;
using System.Linq;

namespace DesktopApplication.Common.Models
{
    /// <summary>
    /// One instrument of the configuration. Name and Model make up package file names
    /// (Name_Model_Version) and the "Name(Model)" entries, so neither holds '_' or parentheses.
    /// </summary>
    public class Instrument
    {
        public string Name { get; set; }

        public string Model { get; set; }

        /// <summary>
        /// Another name the instrument's packages may carry in place of Name.
        /// </summary>
        public string AlternateName { get; set; }

        /// <summary>
        /// The product id as it stands in the USB PNP device id of the instrument's serial port.
        /// </summary>
        public string Pid { get; set; }

        /// <summary>
        /// The connect-mode command as hex bytes separated by spaces, e.g. "02 00 A0 5A".
        /// </summary>
        public string ConnectMode { get; set; }

        /// <summary>
        /// The connect-mode command as bytes, for writing to the instrument.
        /// </summary>
        public byte[] GetConnectModeInByteArray
        {
            get
            {
                return ConnectMode.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => Convert.ToByte(value, 16))
                    .ToArray();
            }
        }
    }
}

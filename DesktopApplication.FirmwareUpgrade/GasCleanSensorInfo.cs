namespace DesktopApplication.FirmwareUpgrade
{
    using System;
    using DesktopApplication.FirmwareUpgrade.Interfaces;
    using DesktopApplication.FirmwareUpgrade.Model;

    /// <summary>
    /// Gas Clean Sensor Information Interpretation class
    /// </summary>
    public class GasCleanSensorInfo : IInstrumentInfoInterpretation
    {
        /// <summary>
        /// Connect mode information handle
        /// </summary>
        /// <param name="dataString">response data string</param>
        /// <param name="dataByte">response data byte</param>
        /// <returns>FirmwareInstrumentInfo</returns>
        public FirmwareInstrumentInfo ConnectModeInfo(string dataString, byte[] dataByte)
        {
            FirmwareInstrumentInfo instrument = new FirmwareInstrumentInfo();

            string serialLocal = string.Empty;
            string modelNumberLocal = string.Empty;
            string firmwareVersionLocal = string.Empty;
            string cartridgeSerialnolocal = string.Empty;
            string cartridgeModelNumberlocal = string.Empty;
            string cartridgeType = string.Empty;

            if (dataString.Length != 0 && dataByte[2] == 0xA0)
            {
                // A first byte of 0x10 marks a version-only reply: the 13 characters from offset 4
                // are the firmware version, and serial and model stay "N/A".
                if (dataByte[0] == 0x10)
                {
                    // Substring throws if dataString is shorter than 17 characters; the length is
                    // not checked beyond being non-zero.
                    firmwareVersionLocal = dataString.Substring(4, 13);
                }
                else
                {
                    // Full reply: serial at 4 (12 characters), model at 16 (10), version at 26
                    // (13). dataString must hold at least 39 characters.
                    serialLocal = dataString.Substring(4, 12);
                    modelNumberLocal = dataString.Substring(16, 10);
                    firmwareVersionLocal = dataString.Substring(26, 13);
                }
            }

            instrument.MainframeSerialNumber = string.IsNullOrEmpty(serialLocal.Trim()) ? "N/A" : serialLocal.Trim();
            instrument.MainframeModelNumber = string.IsNullOrEmpty(modelNumberLocal.Trim()) ? "N/A" : modelNumberLocal.Trim();
            instrument.FirmwareVersion = string.IsNullOrEmpty(firmwareVersionLocal.Trim()) ? "N/A" : firmwareVersionLocal.Trim();
            // This sensor reports no cartridge, so the cartridge fields are always "N/A".
            instrument.CartridgeSerialNumber = string.IsNullOrEmpty(cartridgeSerialnolocal.Trim()) ? "N/A" : cartridgeSerialnolocal.Trim();
            instrument.CartridgeModelNumber = string.IsNullOrEmpty(cartridgeModelNumberlocal.Trim()) ? "N/A" : cartridgeModelNumberlocal.Trim();
            instrument.CartridgeType = string.IsNullOrEmpty(cartridgeType.Trim()) ? "N/A" : cartridgeType.Trim();

            return instrument;
        }

        /// <summary>
        /// Validate connect mode information
        /// </summary>
        /// <param name="dataString">response data string</param>
        /// <param name="dataByte">response data byte</param>
        /// <returns>if information is valid, return true. otherwise return false</returns>
        public bool ValidConnectModeInfo(string dataString, byte[] dataByte)
        {
            bool isValid = false;

            // dataByte must hold at least three bytes when dataString is non-empty, or this
            // indexing throws.
            if (dataString.Length != 0 && dataByte[2] == 0xA0)
            {
                // The response serial port data is fixed with 0xA0, if it is not this value it is not a valid response data
                isValid = true;
            }

            return isValid;
        }
    }
}

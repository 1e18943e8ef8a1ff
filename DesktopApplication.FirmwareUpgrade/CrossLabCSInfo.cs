/*
 * Turns a CrossLab CS connect-mode response into a FirmwareInstrumentInfo by reading fixed-width
 * fields from the response text at set offsets. ValidConnectModeInfo applies the same non-empty
 * and 0xA0 third-byte check that ConnectModeInfo uses before it parses anything. The parser picks
 * one of two field layouts by testing whether the 13 characters at offset 22 look like a firmware
 * version. It then trims each field, replaces blank fields with "N/A" and maps the cartridge type
 * code to readable text.
 */
namespace DesktopApplication.FirmwareUpgrade
{
    using System;
    using System.Text.RegularExpressions;
    using DesktopApplication.FirmwareUpgrade.Interfaces;
    using DesktopApplication.FirmwareUpgrade.Model;

    /// <summary>
    /// CrossLab CS instrument information interpretation class
    /// </summary>
    public class CrossLabCSInfo : IInstrumentInfoInterpretation
    {
        /// <summary>
        /// B4LEAKDETECTOR version
        /// </summary>
        private const int B4LEAKDETECTOR_VERSION = 1219111501;

        /// <summary>
        /// RegEx for the firmware version format
        /// </summary>
        private readonly string r_agilentFirmwareFormat = @"\d{1}.\d{1}.\d{4}.\d{4}$";

        /// <summary>
        /// Connect mode information
        /// </summary>
        /// <param name="dataString">response data string</param>
        /// <param name="dataByte">response data byte</param>
        /// <returns>FirmwareInstrumentInfo</returns>
        public FirmwareInstrumentInfo ConnectModeInfo(string dataString, byte[] dataByte)
        {
            FirmwareInstrumentInfo instrument = new FirmwareInstrumentInfo();

            string ces12_serialnolocal = string.Empty;
            string ces12_model_numberlocal = string.Empty;
            string ces12_firmware_versionlocal = string.Empty;
            string cartridge_serialnolocal = string.Empty;
            string cartridge_model_numberlocal = string.Empty;
            int cartridge_type = 0;

            // If the string is empty, no field is read, so every text field becomes "N/A" and type
            // 0 gives "No Cartridge". A dataByte shorter than three bytes throws here.
            if (dataString.Length != 0 && dataByte[2] == 0xA0)
            {
                ces12_serialnolocal = dataString.Substring(4, 12);
                cartridge_model_numberlocal = dataString.Substring(16, 6);
                // In this layout the serial number is characters 4–15, the cartridge model is
                // 16–21 and the version candidate is 22–34.
                ces12_firmware_versionlocal = dataString.Substring(22, 13);
                // A match means the 6-character cartridge model layout. Otherwise the cartridge
                // model is 10 characters wide, which moves every later field 4 characters to the
                // right.
                if (IsFirmwareVersionMatch(ces12_firmware_versionlocal))
                {
                    cartridge_serialnolocal = dataString.Substring(35, 12);
                    ces12_model_numberlocal = dataString.Substring(89, 10);

                    // This layout has no cartridge type byte, so the code always reports a flow
                    // cartridge.
                    cartridge_type = 0xAA;

                    // A model field made only of NUL characters counts as empty here and gets the
                    // default model.
                    if (string.IsNullOrEmpty(ces12_model_numberlocal.Replace("\0", string.Empty)))
                    {
                        ces12_model_numberlocal = "G6691A";
                    }
                }
                else
                {
                    cartridge_model_numberlocal = dataString.Substring(16, 10);
                    ces12_firmware_versionlocal = dataString.Substring(26, 13);
                    cartridge_serialnolocal = dataString.Substring(39, 12);

                    // The type byte comes right after the cartridge serial (characters 39–50).
                    // This assumes each character in dataString sits at the same index as its byte
                    // in dataByte.
                    cartridge_type = dataByte[51];

                    long selectedVersion = 0;
                    // With the dots removed, "9.9.9999.9999" becomes 9999999999. That is too big
                    // for an int, so a long is used, and it is above the threshold, so the
                    // 12-character model is read. If parsing fails, the model stays empty and
                    // falls back to the default below.
                    if (long.TryParse(ces12_firmware_versionlocal.Replace(".", string.Empty), out selectedVersion))
                    {
                        if (selectedVersion <= B4LEAKDETECTOR_VERSION)
                        {
                            ces12_model_numberlocal = dataString.Substring(93, 10);
                        }
                        else
                        {
                            ces12_model_numberlocal = dataString.Substring(93, 12);
                        }
                    }

                    if (string.IsNullOrEmpty(ces12_model_numberlocal.Replace("\0", string.Empty)))
                    {
                        ces12_model_numberlocal = "G6691A";
                    }
                }
            }

            instrument.MainframeSerialNumber = string.IsNullOrEmpty(ces12_serialnolocal.Trim()) ? "N/A" : ces12_serialnolocal.Trim();
            // Trim does not remove NUL characters, so they are stripped from the model after
            // trimming. The other fields keep any NULs.
            instrument.MainframeModelNumber = string.IsNullOrEmpty(ces12_model_numberlocal.Trim()) ? "N/A" : ces12_model_numberlocal.Trim().Replace("\0", string.Empty);
            instrument.FirmwareVersion = string.IsNullOrEmpty(ces12_firmware_versionlocal.Trim()) ? "N/A" : ces12_firmware_versionlocal.Trim();
            instrument.CartridgeSerialNumber = string.IsNullOrEmpty(cartridge_serialnolocal.Trim()) ? "N/A" : cartridge_serialnolocal.Trim();
            instrument.CartridgeModelNumber = string.IsNullOrEmpty(cartridge_model_numberlocal.Trim()) ? "N/A" : cartridge_model_numberlocal.Trim();

            const byte FlowCart = 0xAA;
            const byte LeakCart = 0x55;
            if (cartridge_type == FlowCart)
            {
                instrument.CartridgeType = "ADM Flow Meter Cartridge";
            }
            else if (cartridge_type == LeakCart)
            {
                instrument.CartridgeType = "Leak Detector Cartridge";
            }
            else if (cartridge_type == 0x00)
            {
                // No cartridge present
                instrument.CartridgeType = "No Cartridge";
                // Any serial number parsed from the response is discarded when no cartridge is
                // reported.
                instrument.CartridgeSerialNumber = "N/A";
            }
            else
            {
                // Invalid cartridge - no firmware present
                instrument.CartridgeType = "N/A";
            }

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

            if (dataString.Length != 0 && dataByte[2] == 0xA0)
            {
                // The response serial port data is fixed with 0xA0, if it is not this value it is not a valid response data
                isValid = true;
            }

            return isValid;
        }

        //// Checks for match to X.X.XXXX.XXXX format
        private bool IsFirmwareVersionMatch(string versionString)
        {
            // The pattern is anchored only at the end, so it tests the tail of the 13-character
            // candidate.
            return Regex.IsMatch(versionString, this.r_agilentFirmwareFormat);
        }
    }
}

/*
 * Data passed by reference into the packing dialog: the caller fills in the inputs, and the dialog
 * writes EncryptedFirmwareFilePath back.
 */
namespace DesktopApplication.FirmwareEncrypt.Model
{
    public class SelectedBinaryFile
    {
        public string InstrumentName { get; set; }

        public string Model { get; set; }

        public string FirmwareVersion { get; set; }

        public string BinaryFileName { get; set; }

        public string SourceDestination { get; set; }

        public string NewDestination { get; set; }

        public string EncryptedFirmwareFilePath { get; set; }
    }
}

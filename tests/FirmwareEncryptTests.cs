/*
 * Drives the firmware packing dialog end to end on real temporary files. Each test writes a
 * binary, builds a selection that names the instrument and the target folder, runs the dialog's
 * Start command and waits for its Done button. The success case then opens the package with the
 * PGP unpacker and checks the binary and the generated firmware info inside it. The failure case
 * points at an absent binary and checks that the dialog reports an error and records no package
 * path. Each test instance works in its own folder under the temp path, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DesktopApplication.Common;
using DesktopApplication.FirmwareEncrypt.Dialog.DialogAbortOrDone;
using DesktopApplication.FirmwareEncrypt.Model;
using DesktopApplication.FirmwareUpgrade.Model;
using DesktopApplication.PgpEncrypt;
using Xunit;

namespace DesktopApplication.Tests
{
    public class FirmwareEncryptTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the fresh GUID gives every test its own
        /// folder and keeps repeated or parallel runs from sharing files.
        /// </summary>
        private readonly string r_root = Path.Combine(Path.GetTempPath(), "FirmwareEncryptTests_" + Guid.NewGuid().ToString("N"));

        public FirmwareEncryptTests()
        {
            Directory.CreateDirectory(r_root);
        }

        public void Dispose()
        {
            Directory.Delete(r_root, true);
        }

        /// <summary>
        /// The last folder name of NewDestination becomes the package name: the success test
        /// expects the package to be that name plus .fwf, inside that folder.
        /// </summary>
        private SelectedBinaryFile MakeSelection(string sourcePath)
        {
            return new SelectedBinaryFile
            {
                InstrumentName = "CrossLabCS",
                Model = "G6691A",
                FirmwareVersion = "1.2.0003.0004",
                BinaryFileName = "main.bin",
                SourceDestination = sourcePath,
                NewDestination = Path.Combine(r_root, "CrossLabCS_G6691A_1.2.0003.0004_Pack")
            };
        }

        /// <summary>
        /// Clicks Start and waits until the packing, which runs on a worker thread, offers Done.
        /// </summary>
        private static void Start(DialogAbortOrDoneViewModel viewModel)
        {
            viewModel.StartCommand.Execute(null);
            // The tests assert that Done is shown both on success and on error, so this one wait
            // serves both; the 30 s cap turns a hang into a test failure.
            Assert.True(SpinWait.SpinUntil(() => viewModel.IsShowDoneButton, 30000));
        }

        [Fact]
        public void StartPacksTheBinaryAndItsInfoIntoASignedPackage()
        {
            var binary = PgpEncryptTests.MakeBytes(1000);
            var sourcePath = Path.Combine(r_root, "main.bin");
            File.WriteAllBytes(sourcePath, binary);
            var selection = MakeSelection(sourcePath);
            var viewModel = new DialogAbortOrDoneViewModel(selection);

            Start(viewModel);

            Assert.Equal("Firmware file encryption successful.", viewModel.State);
            Assert.True(viewModel.IsShowDoneButton);
            // The stored path may use backslashes, so they are mapped to the local separator
            // before the comparison.
            var package = selection.EncryptedFirmwareFilePath.Replace('\\', Path.DirectorySeparatorChar);
            Assert.Equal(Path.Combine(selection.NewDestination, "CrossLabCS_G6691A_1.2.0003.0004_Pack.fwf"), package);
            // Ordinal sorting gives a fixed order to compare against. The destination must hold
            // the package, the info XML and a copy of the binary, and nothing else.
            Assert.Equal(new[] { "CrossLabCS_G6691A_1.2.0003.0004_Pack.fwf", "FirmwareInfo.xml", "main.bin" },
                Directory.GetFiles(selection.NewDestination).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));

            var unpacked = PgpEncryptor.UnpackFirmware(package);
            try
            {
                Assert.Equal(binary, File.ReadAllBytes(Path.Combine(unpacked, "main.bin")));
                var info = Utility.XMLLoad<MiniLobsterFirmwareInfo>(Path.Combine(unpacked, "FirmwareInfo.xml"));
                Assert.Equal("CrossLabCS", info.Instrument);
                Assert.Equal("G6691A", info.Model);
                Assert.Equal("1.2.0003.0004", info.FirmwareVer);
                Assert.Equal("main.bin", info.FirmwareFilename);
            }
            finally
            {
                // The unpacker chooses the output folder here, and deleting it in finally removes
                // it even when an assertion fails.
                Directory.Delete(unpacked, true);
            }
        }

        [Fact]
        public void StartWithAMissingBinaryReportsTheErrorAndNoPackage()
        {
            var selection = MakeSelection(Path.Combine(r_root, "missing.bin"));
            var viewModel = new DialogAbortOrDoneViewModel(selection);

            Start(viewModel);

            Assert.StartsWith("Firmware file encryption error.", viewModel.State);
            Assert.Null(selection.EncryptedFirmwareFilePath);
            Assert.True(viewModel.IsShowDoneButton);
            Assert.False(viewModel.IsShowBusyLoading);
        }
    }
}

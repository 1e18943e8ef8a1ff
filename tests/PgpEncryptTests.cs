/*
 * Exercises the PGP firmware packager. The tests pack a folder holding a binary and an info XML
 * into a .fwf file and unpack it again, reject a package with one changed byte, report failure for
 * an absent source folder, and round-trip a stream through Encrypt and Decrypt. Each instance
 * builds its source and pack folders under a unique temp root and deletes the root in Dispose.
 */
using System;
using System.IO;
using System.Text;
using DesktopApplication.PgpEncrypt;
using Xunit;

namespace DesktopApplication.Tests
{
    public class PgpEncryptTests : IDisposable
    {
        private readonly string r_root = Path.Combine(Path.GetTempPath(), "PgpEncryptTests_" + Guid.NewGuid().ToString("N"));
        private readonly string r_source;
        private readonly string r_packDirectory;

        public PgpEncryptTests()
        {
            r_source = Directory.CreateDirectory(Path.Combine(r_root, "source")).FullName;
            r_packDirectory = Directory.CreateDirectory(Path.Combine(r_root, "pack")).FullName;
            File.WriteAllBytes(Path.Combine(r_source, "firmware.bin"), MakeBytes(70000));
            File.WriteAllText(Path.Combine(r_source, "FirmwareInfo.xml"), "<MiniLobsterFirmwareInfo />");
        }

        public void Dispose()
        {
            Directory.Delete(r_root, true);
        }

        internal static byte[] MakeBytes(int length)
        {
            var bytes = new byte[length];
            // Seeding with the length makes the content repeatable: the same length always gives
            // the same bytes, so a failing run can be reproduced with the same data.
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void PackFirmwareThenUnpackFirmwareGivesBothFilesBack()
        {
            // The package lands in the pack folder as the given name plus .fwf. Unpacking into a
            // folder puts the files in a subfolder with that same name.
            var package = PgpEncryptor.PackFirmware("Alpha_X1_1.2.0003.0004_Pack", r_source, r_packDirectory);

            Assert.Equal(Path.Combine(r_packDirectory, "Alpha_X1_1.2.0003.0004_Pack.fwf"), package);
            var unpacked = PgpEncryptor.UnpackFirmware(package, Path.Combine(r_root, "out"));
            Assert.Equal(Path.Combine(r_root, "out", "Alpha_X1_1.2.0003.0004_Pack"), unpacked);
            Assert.Equal(File.ReadAllBytes(Path.Combine(r_source, "firmware.bin")), File.ReadAllBytes(Path.Combine(unpacked, "firmware.bin")));
            Assert.Equal("<MiniLobsterFirmwareInfo />", File.ReadAllText(Path.Combine(unpacked, "FirmwareInfo.xml")));
            Assert.Equal(2, Directory.GetFiles(unpacked).Length);
        }

        [Fact]
        public void ChangedPackageUnpacksToNullLeavesNoFilesAndFailsValidation()
        {
            var package = PgpEncryptor.PackFirmware("Changed", r_source, r_packDirectory);
            // The untouched package passes validation, so the later failure comes from the changed
            // byte alone.
            new PgpPackage().ValidateFileFormat(package);

            var bytes = File.ReadAllBytes(package);
            // XOR with any nonzero mask is sure to change the byte.
            bytes[bytes.Length / 2] ^= 0x5A;
            File.WriteAllBytes(package, bytes);

            Assert.Null(PgpEncryptor.UnpackFirmware(package, Path.Combine(r_root, "out")));
            // After the failed unpack the target subfolder exists but holds no files;
            // Directory.GetFiles would throw if the folder were missing.
            Assert.Empty(Directory.GetFiles(Path.Combine(r_root, "out", "Changed")));
            // The failed unpack has let go of the package, so it can be replaced.
            File.WriteAllBytes(package, bytes);
            Assert.ThrowsAny<Exception>(() => new PgpPackage().ValidateFileFormat(package));
        }

        [Fact]
        public void TheLibraryCarriesOnlyThePublicKey()
        {
            // The list must contain exactly this one resource, so embedding any other key file
            // would fail the test.
            Assert.Equal(new[] { "DesktopApplication.PgpEncrypt.public.pgp" }, typeof(PgpPackage).Assembly.GetManifestResourceNames());
        }

        [Fact]
        public void PackFirmwareReturnsFalseForAMissingSourceFolder()
        {
            // The two-argument overload reports failure as false, and the three-argument overload
            // reports it as a null path.
            Assert.False(PgpEncryptor.PackFirmware(Path.Combine(r_root, "missing"), r_packDirectory));
            Assert.Null(PgpEncryptor.PackFirmware("Missing", Path.Combine(r_root, "missing"), r_packDirectory));
        }

        [Fact]
        public void EncryptThenDecryptGivesTheInputBack()
        {
            var input = Encoding.UTF8.GetBytes("firmware settings to keep secret");
            Stream plain = new MemoryStream(input);
            Stream encrypted = new MemoryStream();
            var package = new PgpPackage();

            package.Encrypt(ref plain, ref encrypted);
            // Both methods take their streams by ref. This check shows only that the plaintext
            // word does not appear unchanged in the output.
            Assert.DoesNotContain("secret", Encoding.UTF8.GetString(((MemoryStream)encrypted).ToArray()));

            // The encrypted stream is rewound so that Decrypt reads it from the start.
            encrypted.Position = 0;
            Stream decrypted = new MemoryStream();
            package.Decrypt(ref encrypted, ref decrypted);
            Assert.Equal(input, ((MemoryStream)decrypted).ToArray());
        }
    }
}

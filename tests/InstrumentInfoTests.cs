/*
 * Feeds hand-built connect-mode replies to the per-instrument interpreters and checks the fields
 * they extract. Read places each field at a byte offset in a 120-character buffer, asserts the
 * validity check, then interprets the reply. The CrossLabCS tests cover a short and a long layout,
 * and the GasCleanSensor tests cover a version-only reply and a full one. Another test shows that
 * replies without 0xA0 at byte 2 read as N/A, and a last test maps instrument names to their
 * interpreters.
 */
using System.Linq;
using DesktopApplication.FirmwareUpgrade;
using DesktopApplication.FirmwareUpgrade.Interfaces;
using DesktopApplication.FirmwareUpgrade.Model;
using Xunit;

namespace DesktopApplication.Tests
{
    public class InstrumentInfoTests
    {
        /// <summary>
        /// A connect-mode reply as the serial port hands it on: each byte also as the char of the
        /// same code; NUL where nothing is placed, 0xA0 at byte 2 unless left out.
        /// </summary>
        private static FirmwareInstrumentInfo Read(IInstrumentInfoInterpretation interpretation, byte first, bool valid, params object[] fields)
        {
            // Positions that are not set stay NUL, so the slot after a short field is padded with
            // NULs.
            var chars = new char[120];
            chars[0] = (char)first;
            chars[2] = valid ? (char)0xA0 : 'x';
            // The fields array alternates offset and value. A value that is not a string is a
            // byte, written as the single char with the same code.
            for (var index = 0; index < fields.Length; index += 2)
            {
                var offset = (int)fields[index];
                var text = fields[index + 1] as string ?? ((char)(byte)fields[index + 1]).ToString();
                text.CopyTo(0, chars, offset, text.Length);
            }
            var dataString = new string(chars);
            // The byte array mirrors the string one to one, since every char placed here is below
            // 256.
            var dataByte = chars.Select(c => (byte)c).ToArray();

            Assert.Equal(valid, interpretation.ValidConnectModeInfo(dataString, dataByte));
            return interpretation.ConnectModeInfo(dataString, dataByte);
        }

        [Fact]
        public void CrossLabCSShortLayoutIsAFlowCartridgeWithTheDefaultModel()
        {
            // Short layout: a six-character cartridge model puts the version at 22 and the
            // cartridge serial at 35. No model field is given, so the default G6691A is reported.
            var info = Read(new CrossLabCSInfo(), 0x02, true, 4, "SN1234567890", 16, "CM0001", 22, "1.2.1911.1501", 35, "CS0987654321");

            Assert.Equal("SN1234567890", info.MainframeSerialNumber);
            Assert.Equal("CM0001", info.CartridgeModelNumber);
            Assert.Equal("1.2.1911.1501", info.FirmwareVersion);
            Assert.Equal("CS0987654321", info.CartridgeSerialNumber);
            Assert.Equal("G6691A", info.MainframeModelNumber);
            Assert.Equal("ADM Flow Meter Cartridge", info.CartridgeType);
        }

        [Theory]
        [InlineData("1.2.1911.1501", (byte)0xAA, "ADM Flow Meter Cartridge", "CS0987654321", "G6691B-000")]
        [InlineData("1.2.1911.1501", (byte)0x55, "Leak Detector Cartridge", "CS0987654321", "G6691B-000")]
        [InlineData("1.2.1911.1502", (byte)0x00, "No Cartridge", "N/A", "G6691B-0001")]
        [InlineData("1.2.1911.1502", (byte)0x33, "N/A", "CS0987654321", "G6691B-0001")]
        public void CrossLabCSLongLayoutReadsTheCartridgeByteAndTheModelByVersion(string version, byte cartridge, string type, string cartridgeSerial, string model)
        {
            // Long layout: a ten-character cartridge model moves the version to 26 and adds a
            // cartridge byte at 51 and a model at 93.
            var info = Read(new CrossLabCSInfo(), 0x02, true, 4, "SN1234567890", 16, "CM00000001", 26, version, 39, "CS0987654321", 51, cartridge, 93, "G6691B-0001");

            Assert.Equal("SN1234567890", info.MainframeSerialNumber);
            Assert.Equal("CM00000001", info.CartridgeModelNumber);
            Assert.Equal(version, info.FirmwareVersion);
            Assert.Equal(cartridgeSerial, info.CartridgeSerialNumber);
            // The cartridge byte decides the type: 0xAA gives ADM Flow Meter and 0x55 gives Leak
            // Detector. 0x00 gives No Cartridge and makes the serial N/A as well, while an unknown
            // 0x33 gives type N/A but keeps the serial.
            Assert.Equal(type, info.CartridgeType);
            // The model read depends on the version. With 1.2.1911.1501 only ten characters come
            // from offset 93, giving G6691B-000; with 1.2.1911.1502 the full G6691B-0001 comes
            // through.
            Assert.Equal(model, info.MainframeModelNumber);
        }

        [Fact]
        public void RepliesWithout0xA0AreInvalidAndReadAsNotAvailable()
        {
            // Both replies carry real text but have no 0xA0 at byte 2, and every field must still
            // come back N/A.
            var crossLab = Read(new CrossLabCSInfo(), 0x02, false, 4, "SN1234567890", 22, "1.2.1911.1501");
            var gasClean = Read(new GasCleanSensorInfo(), 0x10, false, 4, "1.2.1911.1501");

            foreach (var info in new[] { crossLab, gasClean })
            {
                Assert.Equal(new[] { "N/A", "N/A", "N/A", "N/A", "N/A" },
                    new[] { info.MainframeSerialNumber, info.MainframeModelNumber, info.FirmwareVersion, info.CartridgeSerialNumber, info.CartridgeModelNumber });
            }
            Assert.Equal("N/A", gasClean.CartridgeType);
        }

        [Fact]
        public void GasCleanSensorVersionOnlyReply()
        {
            // The tests use first byte 0x10 for the version-only reply: the version sits at 4 and
            // the identity fields read N/A.
            var info = Read(new GasCleanSensorInfo(), 0x10, true, 4, "2.0.0001.0002");

            Assert.Equal("2.0.0001.0002", info.FirmwareVersion);
            Assert.Equal("N/A", info.MainframeSerialNumber);
            Assert.Equal("N/A", info.MainframeModelNumber);
        }

        [Fact]
        public void GasCleanSensorFullReply()
        {
            // With first byte 0x02 the reply carries serial, model and version, and the model's
            // trailing spaces are trimmed.
            var info = Read(new GasCleanSensorInfo(), 0x02, true, 4, "GS1234567890", 16, "G3790A    ", 26, "2.0.0001.0002");

            Assert.Equal("GS1234567890", info.MainframeSerialNumber);
            Assert.Equal("G3790A", info.MainframeModelNumber);
            Assert.Equal("2.0.0001.0002", info.FirmwareVersion);
            Assert.Equal("N/A", info.CartridgeType);
        }

        [Fact]
        public void TheConverterGivesTheInterpreterForEachInstrumentName()
        {
            // The name is first turned into the predefined type, and the interpreter object is
            // then built from that type.
            Assert.IsType<CrossLabCSInfo>(InstrumentNameToInstrumentInfoConverter.GetObject<IInstrumentInfoInterpretation>(
                InstrumentNameToInstrumentInfoConverter.ConvertStringValueToPredefinedDataType("CrossLabCS")));
            Assert.IsType<GasCleanSensorInfo>(InstrumentNameToInstrumentInfoConverter.GetObject<IInstrumentInfoInterpretation>(
                InstrumentNameToInstrumentInfoConverter.ConvertStringValueToPredefinedDataType("GasCleanSensor")));
        }
    }
}

/*
 * Compares the instrument configuration XML embedded in the encrypt module with the one embedded
 * in the upgrade module. Each is deserialized straight from its assembly's manifest resources.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using DesktopApplication.Common.Models;
using DesktopApplication.FirmwareEncrypt.Model;
using DesktopApplication.FirmwareUpgrade;
using Xunit;

namespace DesktopApplication.Tests
{
    public class InstrumentConfigurationTests
    {
        private static InstrumentConfiguration Load(Assembly assembly, string name)
        {
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                // A wrong resource name gives a null stream, so this assertion reports it as a
                // plain failure before Deserialize is reached.
                Assert.NotNull(stream);
                return (InstrumentConfiguration)new XmlSerializer(typeof(InstrumentConfiguration)).Deserialize(stream);
            }
        }

        [Fact]
        public void BothModulesEmbedTheSameInstruments()
        {
            var encrypt = Load(typeof(SelectedBinaryFile).Assembly, "DesktopApplication.FirmwareEncrypt.InstrumentConfiguration.xml");
            var upgrade = Load(typeof(CRC32).Assembly, "DesktopApplication.FirmwareUpgrade.InstrumentConfiguration.xml");

            Assert.Equal("Serial", upgrade.CommunicationType);
            Assert.Equal(new[] { "CrossLabCS(G6691A)", "GasCleanSensor(G3790A)" }, encrypt.InstrumentList.Select(i => i.Name + "(" + i.Model + ")"));
            // Both modules must list the same instruments in the same order, compared by name
            // joined to model.
            Assert.Equal(encrypt.InstrumentList.Select(i => i.Name + i.Model), upgrade.InstrumentList.Select(i => i.Name + i.Model));
            var crossLab = upgrade.InstrumentList[0];
            Assert.Equal("Aeolus", crossLab.AlternateName);
            Assert.Equal(new byte[] { 0x02, 0x01, 0xA0, 0x03 }, crossLab.GetConnectModeInByteArray);
        }
    }
}

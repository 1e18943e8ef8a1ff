/*
 * Tests the cloud firmware lookup against a local HttpListener bound to the store's own prefix.
 * The listener serves one request: it answers 200 with a small firmware info XML only when the
 * path is /public/Name/Model/FirmwareInfo.xml for the test instrument, and 404 with an empty body
 * otherwise. When no listener is bound, the lookup must return null rather than throw.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DesktopApplication.Common.Models;
using DesktopApplication.FirmwareUpgrade.Model;
using Xunit;

namespace DesktopApplication.Tests
{
    public class FirmwareVersionCloudCheckTests
    {
        private static readonly Instrument s_instrument = new Instrument { Name = "CrossLabCS", Model = "G6691A" };

        [Fact]
        public void TheStoreGivesTheLatestFirmwareInfo()
        {
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(FirmwareVersionCloudCheck.CloudPublicStoragePath);
                listener.Start();
                var serve = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var found = context.Request.Url.AbsolutePath == "/public/CrossLabCS/G6691A/FirmwareInfo.xml";
                    var body = Encoding.UTF8.GetBytes("<MiniLobsterFirmwareInfo><FirmwareVer>1.3.0001.0002</FirmwareVer></MiniLobsterFirmwareInfo>");
                    context.Response.StatusCode = found ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, found ? body.Length : 0);
                    context.Response.Close();
                });

                var info = FirmwareVersionCloudCheck.GetLatestCloudFirmwareInfo(s_instrument);

                // Waiting on the server task makes sure the request was handled and surfaces any
                // exception the task threw.
                serve.Wait();
                Assert.Equal("1.3.0001.0002", info.FirmwareVer);
            }
        }

        [Fact]
        public void NothingListeningGivesNull()
        {
            Assert.Null(FirmwareVersionCloudCheck.GetLatestCloudFirmwareInfo(s_instrument));
        }
    }
}

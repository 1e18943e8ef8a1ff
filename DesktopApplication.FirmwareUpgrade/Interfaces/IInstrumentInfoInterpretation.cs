/*
 * Turns a connect-mode reply, passed as both text and bytes, into FirmwareInstrumentInfo, and
 * checks whether such a reply is valid.
 */
using DesktopApplication.FirmwareUpgrade.Model;

namespace DesktopApplication.FirmwareUpgrade.Interfaces
{
    public interface IInstrumentInfoInterpretation
    {
        FirmwareInstrumentInfo ConnectModeInfo(string dataString, byte[] dataByte);
        bool ValidConnectModeInfo(string dataString, byte[] dataByte);
    }
}

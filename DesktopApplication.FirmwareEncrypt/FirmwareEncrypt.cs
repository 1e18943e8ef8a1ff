/*
 * Prism module exported through MEF; Initialize registers nothing and does no work.
 */
using Prism.Mef.Modularity;
using Prism.Modularity;

namespace DesktopApplication.FirmwareEncrypt
{
    [ModuleExport( typeof ( FirmwareEncrypt ) )]
    public class FirmwareEncrypt : IModule
    {
        public void Initialize()
        {

        }
    }
}

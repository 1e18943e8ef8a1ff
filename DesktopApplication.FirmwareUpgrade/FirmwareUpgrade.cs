/*
 * Prism module exported through MEF; its Initialize registers nothing.
 */
using Prism.Mef.Modularity;
using Prism.Modularity;
using System.ComponentModel.Composition;

namespace DesktopApplication.FirmwareUpgrade
{
    [ModuleExport(typeof(FirmwareUpgrade))]
    public class FirmwareUpgrade : IModule
    {
        #region Methods
        public void Initialize()
        {
        }
        #endregion
    }
}

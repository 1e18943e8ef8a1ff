/*
 * Exposes a FirmwareUpgradeViewModel for binding; the constructor resolves it once from the shared
 * Ninject kernel, and it changes afterwards only through the setter.
 */
using DesktopApplication.FirmwareUpgrade.Dialog;
using DesktopApplication.FirmwareUpgrade.ViewModel;
using Ninject;

namespace DesktopApplication.FirmwareUpgrade
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            FirmwareUpgradeViewModel =
                Dialog.IoC.Container.Instance.Kernel.Get<FirmwareUpgradeViewModel>();
        }

        public FirmwareUpgradeViewModel FirmwareUpgradeViewModel { get; set; }
    }
}

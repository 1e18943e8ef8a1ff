/*
 * Ninject bindings: one shared DialogFacade per kernel, and a new FirmwareUpgradeViewModel for
 * each request.
 */
using Ninject.Modules;
using DesktopApplication.FirmwareUpgrade.Dialog.DialogFacade;
using DesktopApplication.FirmwareUpgrade.ViewModel;

namespace DesktopApplication.FirmwareUpgrade.Dialog.IoC
{
    class Module: NinjectModule
    {
        public override void Load()
        {
            this.Bind<IDialogFacade>().To<DialogFacade.DialogFacade>().InSingletonScope();

            this.Bind<FirmwareUpgradeViewModel>().ToSelf();
        }
    }
}

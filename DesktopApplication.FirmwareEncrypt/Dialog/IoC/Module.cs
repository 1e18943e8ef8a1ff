/*
 * Ninject bindings: IDialogFacade resolves to one shared DialogFacade, and
 * FirmwareEncryptViewModel resolves to itself.
 */
using DesktopApplication.FirmwareEncrypt.Dialog.DialogFacade;
using Ninject.Modules;

namespace DesktopApplication.FirmwareEncrypt.Dialog.IoC
{
    internal class Module : NinjectModule
    {
        public override void Load()
        {
            Bind<IDialogFacade>().To<DialogFacade.DialogFacade>().InSingletonScope();
            Bind<ViewModel.FirmwareEncryptViewModel>().ToSelf();
        }
    }
}

/*
 * Opens a firmware dialog modally and returns the user's choice. Each public overload builds the
 * matching view model: message-only, or firmware download or upgrade chosen by task. Each passes
 * the view model to one private method that hosts it in a new DialogView.
 */
using System.Windows;
using DesktopApplication.FirmwareUpgrade.Dialog.DialogAbortOrDone;
using DesktopApplication.FirmwareUpgrade.Dialog.DialogService;
using DesktopApplication.FirmwareUpgrade.Enums;

namespace DesktopApplication.FirmwareUpgrade.Dialog.DialogFacade
{
    public class DialogFacade : IDialogFacade
    {
        public DialogFacade()
        {
        }

        public DialogResult ShowDialog(string message, Window owner)
        {
            var vm = new FirmwareUpgradeDialogViewModel(message);
            return ShowDialog(vm, owner);
        }

        /// <summary>
        /// An unlisted task returns Cancel without opening any window.
        /// </summary>
        public DialogResult ShowDialog(object obj, TaskEnum task, Window owner)
        {
            DialogViewModelBase vm;
            switch ( task )
            {
                case TaskEnum.FirmwareDownload:
                    vm = new FirmwareDownloadDialogViewModel(obj);
                    break;
                case TaskEnum.FirmwareUpgrade:
                    vm = new FirmwareUpgradeDialogViewModel(obj);
                    break;
                default:
                    return DialogResult.Cancel;
            }
            return ShowDialog(vm, owner);
        }

        /// <summary>
        /// Blocks in ShowDialog until the window closes, then reads UserDialogResult from the view
        /// model that the commands set. The owner is set only when one is given.
        /// </summary>
        private DialogResult ShowDialog(DialogViewModelBase vm, Window owner)
        {
            var window = new DialogView();
            if ( owner != null )
            {
                window.Owner = owner;
            }
            window.DataContext = vm;
            window.ShowDialog();
            return ((DialogViewModelBase)window.DataContext).UserDialogResult;
        }
    }
}

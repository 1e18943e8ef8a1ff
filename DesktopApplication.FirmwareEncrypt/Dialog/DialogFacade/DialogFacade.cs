/*
 * Shows the abort-or-done dialog modally. Each public overload wraps its argument in a new
 * DialogAbortOrDoneViewModel, and the private overload opens a fresh DialogView with that view
 * model as DataContext, then returns the result the view model recorded.
 */
using System.Windows;
using DesktopApplication.FirmwareEncrypt.Dialog.DialogAbortOrDone;
using DesktopApplication.FirmwareEncrypt.Dialog.DialogService;

namespace DesktopApplication.FirmwareEncrypt.Dialog.DialogFacade
{
    public class DialogFacade : IDialogFacade
    {
        public DialogResult ShowDialog( string message, Window owner )
        {
            DialogViewModelBase vm = new DialogAbortOrDoneViewModel( message );
            return ShowDialog( vm, owner );
        }

        public DialogResult ShowDialog( object obj, Window owner )
        {
            DialogViewModelBase vm = new DialogAbortOrDoneViewModel( obj );
            return ShowDialog( vm, owner );
        }

        private DialogResult ShowDialog( DialogViewModelBase vm, Window owner)
        {
            var window = new DialogView();

            if ( owner != null )
            {
                window.Owner = owner;
            }
            window.DataContext = vm;
            window.ShowDialog();

            // ShowDialog blocks until the window closes. If the window closes without Done or
            // Cancel, UserDialogResult keeps its default value, Start, which is the first enum
            // member.
            return ( ( DialogViewModelBase ) window.DataContext ).UserDialogResult;
        }
    }
}

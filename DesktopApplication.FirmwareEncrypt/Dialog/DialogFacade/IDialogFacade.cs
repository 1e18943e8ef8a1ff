/*
 * Contract for opening the dialog modally with a message or a data object, optionally owned by a
 * window, and returning the user's result.
 */
using System.Windows;
using DesktopApplication.FirmwareEncrypt.Dialog.DialogAbortOrDone;
using DesktopApplication.FirmwareEncrypt.Dialog.DialogService;

namespace DesktopApplication.FirmwareEncrypt.Dialog.DialogFacade
{
    public interface IDialogFacade
    {
        DialogResult ShowDialog( string message, Window owner );

        DialogResult ShowDialog( object obj, Window owner );
    }
}

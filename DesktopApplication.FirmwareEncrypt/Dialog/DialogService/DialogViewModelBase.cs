/*
 * Base for dialog view models: it holds either a message or a data object from the constructor and
 * records the user's choice in UserDialogResult.
 */
using System.Windows;
using DesktopApplication.Common.ViewModels;

namespace DesktopApplication.FirmwareEncrypt.Dialog.DialogService
{
    public abstract class DialogViewModelBase : ViewModelBase
    {
        public DialogViewModelBase()
        {}

        public DialogViewModelBase( string message )
        {
            Message = message;
        } 

        public DialogViewModelBase(object obj)
        {
            Object = obj;
        }

        public DialogResult UserDialogResult { get; private set; }

        public string Message { get; set; }
            
        private object Object { get; set; }

        /// <summary>
        /// The result is stored before DialogResult is set, because setting it closes the window
        /// and DialogFacade reads the result afterwards. With a null window, only the result is
        /// recorded.
        /// </summary>
        public void CloseDialogWithResult( Window dialog, DialogResult result )
        {
            UserDialogResult = result;
            if ( dialog != null )
            {
                dialog.DialogResult = true;
            }
        }
    }
}

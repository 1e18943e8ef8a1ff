/*
 * Base view model for the firmware dialogs. It holds a visibility flag for each of the two dialog
 * views, the message or object the dialog was opened with, and the result the user chose;
 * CloseDialogWithResult stores that result and closes the window.
 */
using DesktopApplication.Common.ViewModels;
using System.Windows;

namespace DesktopApplication.FirmwareUpgrade.Dialog.DialogService
{
    public abstract class DialogViewModelBase : ViewModelBase
    {
        #region Attributes
        private Visibility m_firmwareDownloadDialogVisibility;
        private Visibility m_firmwareUpgradeDialogVisibility;
        #endregion

        #region Properties
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public Visibility FirmwareDownloadDialogVisibility
        {
            get { return m_firmwareDownloadDialogVisibility; }
            set
            {
                m_firmwareDownloadDialogVisibility = value;
                RaisePropertyChanged("FirmwareDownloadDialogVisibility");
            }
        }

        public Visibility FirmwareUpgradeDialogVisibility
        {
            get { return m_firmwareUpgradeDialogVisibility; }
            set
            {
                m_firmwareUpgradeDialogVisibility = value;
                RaisePropertyChanged("FirmwareUpgradeDialogVisibility");
            }
        }

        /// <summary>
        /// Set only by CloseDialogWithResult; callers read this, since the window's own
        /// DialogResult is always set to true.
        /// </summary>
        public DialogResult UserDialogResult { get; private set; }

        public string Message { get; set; }

        private object Object { get; set; }
        #endregion

        #region Constructors
        public DialogViewModelBase()
        {
            //Empty
        }

        /// <summary>
        /// The message and object constructors both hide both views; the parameterless one leaves
        /// them at the enum default, Visible.
        /// </summary>
        public DialogViewModelBase(string message)
        {
            Message = message;
            FirmwareDownloadDialogVisibility = Visibility.Hidden;
            FirmwareUpgradeDialogVisibility = Visibility.Hidden;
        }

        public DialogViewModelBase(object obj)
        {
            Object = obj;
            FirmwareDownloadDialogVisibility = Visibility.Hidden;
            FirmwareUpgradeDialogVisibility = Visibility.Hidden;
        }
        #endregion

        #region Methods
        public void CloseDialogWithResult(Window dialog, DialogResult result)
        {
            UserDialogResult = result;

            if (dialog != null)
            {
                // Setting DialogResult closes a window shown with ShowDialog; with a null window
                // only the result is recorded.
                dialog.DialogResult = true;
            }
        }
        #endregion
    }
}

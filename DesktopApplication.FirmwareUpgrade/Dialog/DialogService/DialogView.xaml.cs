/*
 * Window that hosts any dialog view model through its DataContext. It is exported to MEF as
 * "DialogView" and shared, and it is also created directly with new.
 */
using System.ComponentModel.Composition;

namespace DesktopApplication.FirmwareUpgrade.Dialog.DialogService
{
    using System;
    using System.Windows;

    /// <summary>
    /// Interaction logic for DialogView.xaml
    /// </summary>
    [Export("DialogView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class DialogView : Window, IDisposable
    {
        public void Dispose()
        {
            // Dispose(bool) does nothing, so disposing only suppresses finalization.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
        }

        [ImportingConstructor]
        public DialogView()
        {

            // Loads the XAML markup that defines the window's content and bindings.
            this.InitializeComponent();
        }
    }
}

/*
 * Code-behind for a WPF user control that MEF exports as one shared instance under the contract
 * name "DialogAbortOrDoneView". The constructor only loads the XAML, and the Dispose pair
 * suppresses finalization while doing no cleanup itself.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace DesktopApplication.FirmwareEncrypt.Dialog.DialogAbortOrDone
{
    /// <summary>
    /// Interaction logic for DialogAbortOrDoneView.xaml
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export("DialogAbortOrDoneView")]
    public partial class DialogAbortOrDoneView : UserControl, System.IDisposable
    {
        [ImportingConstructor]
        public DialogAbortOrDoneView()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        { }
    }
}

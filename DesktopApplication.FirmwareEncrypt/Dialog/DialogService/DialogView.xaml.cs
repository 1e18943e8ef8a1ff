/*
 * Code-behind for the dialog window that DialogFacade hosts its view model in. The constructor
 * only loads the XAML, and the Dispose pair suppresses finalization while doing no cleanup itself.
 */
using System.ComponentModel.Composition;
using System.Windows;

namespace DesktopApplication.FirmwareEncrypt.Dialog.DialogService
{
    /// <summary>
    /// Interaction logic for DialogView.xaml
    /// </summary>
    [Export( "DialogView" )]
    [PartCreationPolicy( CreationPolicy.Shared )]
    public partial class DialogView : Window, System.IDisposable
    {
        [ImportingConstructor]
        public DialogView()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            Dispose( true );
            System.GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool isDisposing )
        {
        }
    }
}

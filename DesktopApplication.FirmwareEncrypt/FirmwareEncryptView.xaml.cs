/*
 * Code-behind for the main firmware encryption view, exported through MEF as a shared instance.
 * MEF supplies a FirmwareEncryptViewModel to the importing constructor, a new one each time
 * because that export is NonShared, and it becomes the DataContext that the XAML bindings read.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;
using DesktopApplication.FirmwareEncrypt.ViewModel;

namespace DesktopApplication.FirmwareEncrypt
{
    /// <summary>
    /// Interaction logic for FirmwareEncryptView.xaml
    /// </summary>
    [PartCreationPolicy( CreationPolicy.Shared )]
    [Export( "FirmwareEncryptView" )]
    public partial class FirmwareEncryptView : UserControl, System.IDisposable
    {
        [ImportingConstructor]
        public FirmwareEncryptView( FirmwareEncryptViewModel viewModel )
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        public void Dispose()
        {
            Dispose( true );
            System.GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool isDisposing )
        { }
    }
}

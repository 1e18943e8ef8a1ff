using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace DesktopApplication.FirmwareUpgrade
{
    /// <summary>
    /// Interaction logic for FirmwareUpgradeView.xaml
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export("FirmwareUpgradeView")]
    public partial class FirmwareUpgradeView : UserControl, System.IDisposable
    {
        /// <summary>
        /// The view model comes from the ViewModelLocator resource of the XAML.
        /// </summary>
        [ImportingConstructor]
        public FirmwareUpgradeView()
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

/*
 * WPF user control for the firmware download dialog, exported to MEF as one shared instance under
 * the contract name FirmwareDownloadDialogView; its dispose pattern has nothing to release.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace DesktopApplication.FirmwareUpgrade.Dialog.DialogAbortOrDone
{
    [Export("FirmwareDownloadDialogView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class FirmwareDownloadDialogView : UserControl, IDisposable
    {
        [ImportingConstructor]
        public FirmwareDownloadDialogView()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
        }
    }
}

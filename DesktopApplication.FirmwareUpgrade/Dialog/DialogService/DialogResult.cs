/*
 * Outcomes a dialog can return; the view model acts on Done and Abort.
 */
namespace DesktopApplication.FirmwareUpgrade.Dialog.DialogService
{
    public enum DialogResult
    {
        Start,
        Abort,
        Done,
        Cancel
    }
}

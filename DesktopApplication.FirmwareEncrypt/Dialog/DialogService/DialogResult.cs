/*
 * The results a dialog records; Start, the first member, is also the default value.
 */
namespace DesktopApplication.FirmwareEncrypt.Dialog.DialogService
{
    public enum DialogResult
    {
        Start,
        Abort,
        Done,
        Cancel
    }
}

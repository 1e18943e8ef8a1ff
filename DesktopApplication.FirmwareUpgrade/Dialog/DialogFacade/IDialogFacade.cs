/*
 * Dialog contract: one call shows a plain message, the other runs a TaskEnum task on a data
 * object; both return a DialogResult.
 */
using DesktopApplication.FirmwareUpgrade.Dialog.DialogService;
using DesktopApplication.FirmwareUpgrade.Enums;
using System.Windows;

namespace DesktopApplication.FirmwareUpgrade.Dialog.DialogFacade
{
    public interface IDialogFacade
    {
        DialogResult ShowDialog(string message, Window owner);

        DialogResult ShowDialog(object obj, TaskEnum task, Window owner);
    }
}

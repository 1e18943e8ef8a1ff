/*
 * Names seventeen states of a firmware download and upgrade sequence, each with an explicit
 * integer from 0 to 16.
 */
namespace DesktopApplication.FirmwareUpgrade.Enums
{
    public enum FirmwareUpgradeStates
    {
        /// <summary>
        /// Explicit values keep each member's number fixed even if members are reordered or
        /// inserted.
        /// </summary>
        MlFwStateInitial = 0,
        MlFwStateStartDownload = 1,
        MlFwStateDataDownload = 2,
        MlFwStateLastData = 3,
        MlFwStateRemainingData = 4,
        MlFwStateEndDownload = 5,
        MlFwStateReboot = 6,
        MlFwStateComplete = 7,
        MlFwStateAbort = 8,
        MlFwStateQuitUpgradeMode = 9,
        MlFwStateStartUpgrade = 10,
        MlFwStateUpgradeCommand = 11,
        MlFwStateError = 12,
        MlFwStateRestartUpgrade = 13,
        MlFwStateTimeout = 14,
        MlFwStateFilenotfound = 15,
        MlFwStateDisconnected = 16,
    }
}

/*
 * Distinguishes two kinds of task: firmware download (0) and firmware upgrade (1).
 */
namespace DesktopApplication.FirmwareUpgrade.Enums
{
    public enum TaskEnum
    {
        FirmwareDownload = 0,
        FirmwareUpgrade = 1,
    }
}

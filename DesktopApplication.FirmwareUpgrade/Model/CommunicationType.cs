namespace DesktopApplication.FirmwareUpgrade.Model
{
    /// <summary>
    /// Communication type definition
    /// </summary>
    internal static class CommunicationType
    {
        /// <summary>
        /// Serial
        /// </summary>
        internal static readonly string SERIAL_COMMUNICATION = "Serial";

        /// <summary>
        /// CAN
        /// </summary>
        internal static readonly string CAN_COMMUNICATION = "CAN";
    }
}

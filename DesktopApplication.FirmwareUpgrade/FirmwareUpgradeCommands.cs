/*
 * Fixed byte sequences for talking to instruments during firmware upgrade, in two families: names
 * starting with MlFw, and names without that start. Both sets contain commands, acknowledgements
 * and error replies. readonly fixes only each array reference; the elements can still be written,
 * and every user shares the same array instance, so none of these arrays may be modified. The
 * values are opaque protocol bytes and must be changed only byte for byte against the instrument's
 * protocol.
 */
namespace DesktopApplication.FirmwareUpgrade
{
    public static class FirmwareUpgradeCommands
    {
        /// <summary>
        /// The complete MlFw commands here are five bytes long, while most of the MlFw replies
        /// below are a single byte.
        /// </summary>
        public static readonly byte[] MlFwCommandStartDownload = new byte[] { 0xe0, 0x00, 0x01, 0x0b, 0x28 };
        /// <summary>
        /// Shorter than the complete commands around it; it is named as a prefix for data frames.
        /// </summary>
        public static readonly byte[] MlFwCommandDataDownloadPrefix = new byte[] { 0xe1, 0x02, 0x11, 0x0b };
        public static readonly byte[] MlFwCommandEndDownload = new byte[] { 0xe3, 0x00, 0x01, 0x0b, 0x58 };
        public static readonly byte[] MlFwCommandEndDownloadAck = new byte[] { 0x7d };
        public static readonly byte[] MlFwCommandQuitUpgradeMode = new byte[] { 0xe5, 0x00, 0x01, 0x00, 0x54 };
        public static readonly byte[] MlFwOkResponseUpgrade = new byte[] { 0x02, 0x80, 0x06, 0x03, 0x38, 0x35 };
        public static readonly byte[] MlFwCommandDataDownloadAck = new byte[] { 0x7b };
        public static readonly byte[] MlFwRetryDownload = new byte[] { 0x7e };
        public static readonly byte[] MlFwInvalidFile = new byte[] { 0x7f };
        public static readonly byte[] MlFwFailedDownload = new byte[] { 0x80 };
        public static readonly byte[] MlFwCommandAbortAck = new byte[] { 0x81 };
        public static readonly byte[] MlFwCommandAbort = new byte[] { 0xe4, 0x00, 0x01, 0x00, 0x52 };


        // Upgradable Lobster Feature commands (including FW version 4.4.1 in Upgradable Lobster branch)
        // base frame is STX=2, length, command(8bit), data and ETX=3, chk1, chk2
        public static readonly byte[] FwUpgradeMode = new byte[] { 0x02, 0x00, 0xa5, 0x5a };
        //Two acknowledgement the same for FwUpgradeMode
        public static readonly byte[] FwUpgradeModeOk = new byte[] { 0x02, 0x00, 0xa5, 0x5a };
        /*****************************
        FW 2.3.2
        02 09 80 06 03 38 35 status
        FW 3.1.28
        02 01 80 06 03 38 35
        01 => 4 frames set
        ******************************/
        public static readonly byte[] EepromAndFwUpgrade = new byte[] { 0x06, 0x00, 0xfa, 0x00, 0x1b, 0x7d, 0x69, 0xde };
        /// <summary>
        /// Same bytes as EepromAndFwUpgrade; the same holds for StartUpgrade and StartUpgradeOk,
        /// QuitUpgradeMode and its Ack, and Reboot and RebootAck.
        /// </summary>
        public static readonly byte[] EepromAndFwUpgradeOk = new byte[] { 0x06, 0x00, 0xfa, 0x00, 0x1b, 0x7d, 0x69, 0xde };

        public static readonly byte[] StartUpgrade = new byte[] { 0x20 };
        public static readonly byte[] StartUpgradeOk = new byte[] { 0x20 };
        public static readonly byte[] StartDownload = new byte[] { 0x06, 0x00, 0xf3, 0xe0, 0xec, 0xd9, 0x91, 0x43 };
        public static readonly byte[] StartDownloadAck = new byte[] { 0x06, 0x00, 0xf3, 0x7a, 0xa4, 0x34, 0x06, 0x49 };
        /// <summary>
        /// Two-byte prefix, in contrast to the eight-byte complete frames in this set;
        /// LastDataDownloadPrefix below differs from it only in its second byte.
        /// </summary>
        public static readonly byte[] DataDownloadPrefix = new byte[] { 0xf3, 0xe1 };
        public static readonly byte[] DataDownloadAck = new byte[] { 0x06, 0x00, 0xf3, 0x7b, 0x13, 0x29, 0xc7, 0x4d };
        public static readonly byte[] EndDownload = new byte[] { 0x06, 0x00, 0xf3, 0xe3, 0x35, 0xff, 0xd2, 0x4e };
        public static readonly byte[] EndDownloadAck = new byte[] { 0x06, 0x00, 0xf3, 0x7d, 0xa1, 0x64, 0x41, 0x57 };
        public static readonly byte[] LastDataDownloadPrefix = new byte[] { 0xf3, 0xe2 };
        public static readonly byte[] LastDataAck = new byte[] { 0x06, 0x00, 0xf3, 0x7c, 0x16, 0x79, 0x80, 0x53 };
        public static readonly byte[] QuitUpgradeMode = new byte[] { 0x06, 0x00, 0xfb, 0x00, 0xc7, 0xbc, 0x70, 0x0c };
        public static readonly byte[] QuitUpgradeModeAck = new byte[] { 0x06, 0x00, 0xfb, 0x00, 0xc7, 0xbc, 0x70, 0x0c };
        public static readonly byte[] Abort = new byte[] { 0x06, 0x00, 0xf3, 0xe4, 0x30, 0xaf, 0x95, 0x50 };
        public static readonly byte[] AbortAck = new byte[] { 0x06, 0x00, 0xf3, 0x80, 0x7b, 0x1f, 0x34, 0xef };
        public static readonly byte[] Reboot = new byte[] { 0x06, 0x00, 0xfe, 0x00, 0xb2, 0x5c, 0x4d, 0x9b };
        public static readonly byte[] RebootAck = new byte[] { 0x06, 0x00, 0xfe, 0x00, 0xb2, 0x5c, 0x4d, 0x9b };
        public static readonly byte[] FailedDownload = new byte[] { 0x06, 0x00, 0xf3, 0x7f, 0xcf, 0x5f, 0xc3, 0x5e };
        public static readonly byte[] InvalidFile = new byte[] { 0x06, 0x00, 0xf3, 0x7e, 0x78, 0x42, 0x02, 0x5a };
        public static readonly byte[] FlashHwError = new byte[] { 0x06, 0x00, 0xf3, 0x81, 0xcc, 0x02, 0xf5, 0xeb };
        public static readonly byte[] FlashNotMatch = new byte[] { 0x06, 0x00, 0xf3, 0x82, 0x15, 0x24, 0xb6, 0xe6 };
        /// <summary>
        /// RetryDownload and UpgdErrCRC32 hold identical bytes, so a byte-for-byte match against
        /// one of them also matches the other.
        /// </summary>
        public static readonly byte[] RetryDownload = new byte[] { 0x06, 0x00, 0xfd, 0x03, 0xb8, 0x25, 0xe5, 0xe4 };
        /// <summary>
        /// The UpgdErr entries share their first four bytes apart from the fourth, which runs 0x00
        /// to 0x04 across them.
        /// </summary>
        public static readonly byte[] UpgdErrLength = new byte[] { 0x06, 0x00, 0xfd, 0x00, 0x61, 0x03, 0xa6, 0xe9 };
        public static readonly byte[] UpgdErrPutTimeout = new byte[] { 0x06, 0x00, 0xfd, 0x01, 0xd6, 0x1e, 0x67, 0xed };
        public static readonly byte[] UpgdErrGetTimeout = new byte[] { 0x06, 0x00, 0xfd, 0x02, 0x0f, 0x38, 0x24, 0xe0 };
        public static readonly byte[] UpgdErrCRC32 = new byte[] { 0x06, 0x00, 0xfd, 0x03, 0xb8, 0x25, 0xe5, 0xe4 };
        public static readonly byte[] UpgdErrCommand = new byte[] { 0x06, 0x00, 0xfd, 0x04, 0xbd, 0x75, 0xa2, 0xfa };
    }
}

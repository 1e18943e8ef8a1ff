/*
 * Event data holding serial content in several forms, as integers, raw bytes and text lines, plus
 * a line count. All properties are freely settable and unchecked.
 */
using System;

namespace DesktopApplication.FirmwareUpgrade.Events
{
    public class CommunicationInfoEventArgs : EventArgs
    {
        #region Properties
        public Int32[] SerialByte
        {
            get;
            set;
        }

        public byte[] ConvertByte
        {
            get;
            set;
        }

        public String[] SerialText
        {
            get;
            set;
        }

        public Int32 Lines
        {
            get;
            set;
        }
        #endregion
    }
}

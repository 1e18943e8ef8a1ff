/*
 * Plain string holder for one instrument's name, mainframe model and serial, firmware version, and
 * cartridge serial, model and type; nothing validates them and each stays null until set.
 */
using DesktopApplication.Common.Models;
using DesktopApplication.FirmwareUpgrade.Interfaces;
using Prism.Mvvm;

namespace DesktopApplication.FirmwareUpgrade.Model
{
    public class  FirmwareInstrumentInfo
    {
        public string InstrumentName { get; set; }

        public string MainframeModelNumber { get; set; }

        public string MainframeSerialNumber { get; set; }

        public string FirmwareVersion { get; set; }

        public string CartridgeSerialNumber { get; set; }

        public string CartridgeModelNumber { get; set; }

        public string CartridgeType { get; set; }
    }
}

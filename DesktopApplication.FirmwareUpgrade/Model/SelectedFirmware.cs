/*
 * Carries one upgrade selection: firmware file, chosen port, instrument details, communication
 * channel, configuration and instrument; it only stores references, checks nothing, and every
 * member starts null.
 */
using DesktopApplication.Common.Models;
using DesktopApplication.FirmwareUpgrade.Interfaces;

namespace DesktopApplication.FirmwareUpgrade.Model
{
    public class SelectedFirmware
    {
        public string SelectedFirmwareFile { get; set; }
        public PortProperty SelectedPort { get; set; }
        public FirmwareInstrumentInfo FirmwareInstrumentInfo { get; set; }
        public ICommunication InstrumentCommunication { get; set; }

        public InstrumentConfiguration InstrumentConfiguration { get; set; }

        public Instrument Instrument { get; set; }
    }
}

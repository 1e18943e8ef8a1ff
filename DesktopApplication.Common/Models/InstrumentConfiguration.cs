using System.Collections.Generic;

namespace DesktopApplication.Common.Models
{
    /// <summary>
    /// The embedded InstrumentConfiguration.xml of a module, read with XmlSerializer: how the
    /// instruments are reached (e.g. "Serial") and which instruments there are.
    /// </summary>
    public class InstrumentConfiguration
    {
        public string CommunicationType { get; set; }

        public List<Instrument> InstrumentList { get; set; }
    }
}

namespace DesktopApplication.FirmwareUpgrade.Model
{
    public class PortProperty
    {
        public string InstrumentName { get; set; }

        /// <summary>
        /// the com port index  
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// take description of each port
        /// </summary>
        public string Desc { get; set; }

        /// <summary>
        /// the device id usually, eg. COM3
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// for vender id
        /// </summary>
        public string PnpDeviceId { get; set; }


        /// <summary>
        /// Read-only text shown for a port, e.g. InstrumentName "Sensor" with DeviceId "COM3" gives
        /// "Sensor - COM3". A null name still gives " - COM3".
        /// </summary>
        public string InstrumentNameAndDeviceId
        {
            get { return GetDisplayName(); }
        }

        private string GetDisplayName()
        {
            return $"{InstrumentName} - {DeviceId}";
        }
    }
}

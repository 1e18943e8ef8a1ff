/*
 * Finds serial ports through WMI Win32_SerialPort queries by matching a PID substring in each PnP
 * device id, opens one with SerialPort, and relays its incoming data and its removal as events. A
 * connect stores the chosen PID and port, opens the port and calls ConnectionChanged(true), which
 * clears the buffers, hooks the data handler and starts a WMI watcher for device removal;
 * Disconnect reverses this. Incoming bytes are split on newlines and DataReceivedEvent is raised
 * once per piece. A removal notice triggers a rescan by the stored PID, and DeviceRemovedEvent
 * fires only when the stored port's DeviceId is no longer among the matches. Write reuses the same
 * stored port to reconnect and retry once after a failed write.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Threading;
using System.Diagnostics;
using DesktopApplication.FirmwareUpgrade.Events;
using DesktopApplication.FirmwareUpgrade.Interfaces;


namespace DesktopApplication.FirmwareUpgrade.Model
{
    public class SerialCommunication : ICommunication, IDisposable
    {
        /// <summary>
        /// PID in use, set by both Connect overloads and read by the removal check to rescan for
        /// the port.
        /// </summary>
        private string m_pidUsed;
        /// <summary>
        /// Port in use, read by Write to reconnect and by the removal check; a connect by pid that
        /// finds nothing sets it to null.
        /// </summary>
        private PortProperty m_portUsed;
        private SerialPort m_serialPortFM;
        /// <summary>
        /// Created here but not started; ConnectionChanged(true) starts it and hooks DeviceRemoved,
        /// and ConnectionChanged(false) unhooks and stops it.
        /// </summary>
        private ManagementEventWatcher m_removeWatcher;

        public event EventHandler<CommunicationInfoEventArgs> DataReceivedEvent;
        public event EventHandler DeviceRemovedEvent;
        
        public SerialCommunication()
        {
            m_portUsed = new PortProperty();
            m_serialPortFM = new SerialPort();
            // create a query that detects whenever a device is removed
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
            // initialize the watcher and be sure to dispose it
            m_removeWatcher = new ManagementEventWatcher(query);
        }

        /// <summary>
        /// Looks up the first port whose PnP id contains pid and opens it, returning its DeviceId
        /// on success and null when no port matches or opening throws.
        /// </summary>
        public string Connect(string pid)
        {
            m_pidUsed = pid;
            PortProperty connectedPort = AutoDetectPortPid(m_pidUsed);
            m_portUsed = connectedPort;
            if (connectedPort != null)
            {
                m_serialPortFM.PortName = connectedPort.DeviceId;
                m_serialPortFM.DtrEnable = true;
                try
                {
                    // A 1000 ms timeout makes a stalled write throw instead of blocking, so
                    // Write's catch can reconnect.
                    m_serialPortFM.WriteTimeout = 1000;
                    m_serialPortFM.Open();
                    ConnectionChanged(true);
                }
                catch
                {
                    Trace.WriteLine("Connect Fail");
                    return null;
                }
                return connectedPort.DeviceId;
            }
            else
            {
                Trace.WriteLine("No COM Detected");
                return null;
            }
        }

        public bool Connect(PortProperty targetPort)
        {
            // Needs a non-null PnpDeviceId as well. A null one throws inside the try and returns
            // false. A null port, left by a connect by pid that found none, returns false too.
            if (targetPort != null && targetPort.DeviceId != null)
            {
                try
                {


                    // For an id such as USB\VID_1A2B&PID_3C4D\5, IndexOf finds "PID", index + 4
                    // skips "PID_" and the next 4 characters give "3C4D"; with fewer than 4
                    // characters left Substring throws and the catch returns false.
                    int index = targetPort.PnpDeviceId.IndexOf("PID");
                    if (index != -1)
                    {
                        m_pidUsed = targetPort.PnpDeviceId.Substring(index + 4, 4);
                    }
                    else
                    {
                        m_pidUsed = string.Empty;
                    }
                    m_portUsed = targetPort;
                    m_serialPortFM.PortName = targetPort.DeviceId;
                    m_serialPortFM.DtrEnable = true;
                    m_serialPortFM.WriteTimeout = 1000;
                    m_serialPortFM.Open();
                    ConnectionChanged(true);
                    
                    return true;
                }
                catch
                {
                    Trace.WriteLine("Connect Fail");
                    return false;
                }
            }
            else
            {
                Trace.WriteLine("No COM Detected");
                return false;
            }
        }


        /// <summary>
        /// A port that is already closed counts as disconnected and returns true without touching
        /// the watcher.
        /// </summary>
        public bool Disconnect()
        {
            // disconnect only if the serialport is open
            if (m_serialPortFM.IsOpen)
            {
                try
                {
                    ConnectionChanged(false);
                }
                catch
                {
                    Trace.WriteLine("Disconnect Fail");
                    return false;
                }
                m_removeWatcher.Stop();
                return true;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// On a failed write it closes the port, reconnects to the stored port, waits a second for
        /// the device, then tries once more; the result of that second try is the return value.
        /// </summary>
        public bool Write(byte[] buffer, int offset, int count)
        {
            try
            {
                m_serialPortFM.Write(buffer, offset, count);
                return true;
            }
            catch (Exception)
            {
                //try to establish port connection 
                Disconnect();
                // The Connect result is not checked; if the port could not be reopened, the retry
                // write below throws and false is returned.
                Connect(m_portUsed);
                Thread.Sleep(1000);

                //re-write the data.
                try
                {
                    m_serialPortFM.Write(buffer, offset, count);
                    return true;
                }
                catch
                {
                    Trace.WriteLine("Fail to write");
                    return false;
                }
            }
        }


        /// <summary>
        /// Each call with true adds the handlers again, so it has to be matched by a call with
        /// false before the next connect to keep each event handled once.
        /// </summary>
        private void ConnectionChanged(bool value)
        {
            if (value)
            {
                // Clears bytes left from an earlier session so the first DataReceived reads only
                // new data.
                m_serialPortFM.DiscardInBuffer();
                m_serialPortFM.DiscardOutBuffer();
                m_serialPortFM.DataReceived += port_DataReceived;
                m_removeWatcher.EventArrived += DeviceRemoved;
                m_removeWatcher.Start();
            }
            else
            {
                // The port is closed before the handler is removed.
                m_serialPortFM.Close();
                m_serialPortFM.DataReceived -= port_DataReceived;
                m_removeWatcher.EventArrived -= DeviceRemoved;
                m_removeWatcher.Stop();
            }
        }

        /// <summary>
        /// True when any serial port's PnP id contains pid; a failed WMI scan also gives false.
        /// </summary>
        public bool CheckPidAvailability(string pid)
        {
            PortProperty connectedPort = AutoDetectPortPid(pid);

            if (connectedPort == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Compares by DeviceId only, so a port that came back under the same COM name with this
        /// PID counts as present.
        /// </summary>
        public bool CheckPortAvailability(string pid, PortProperty targetPort)
        {
            List<PortProperty> listPort = ListPortPid(pid);
            // A scan that failed tells nothing, so the port is not taken as removed.
            if (listPort == null)
            {
                return true;
            }
            foreach (PortProperty port in listPort)
            {
                // A port counts as present when its DeviceId is the target's DeviceId among ports
                // that carry this PID.
                if (port.DeviceId == targetPort.DeviceId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same scan as AutoDetectPortPid but matches the Description text against virtualName and
        /// returns the first hit, or null when none matches or the scan throws.
        /// </summary>
        private PortProperty AutoDetectPortName(string virtualName)
        {
            ManagementScope connectionScope = new ManagementScope();
            SelectQuery serialQuery = new SelectQuery("SELECT * FROM Win32_SerialPort");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(connectionScope, serialQuery);
            try
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    PortProperty portProperty = new PortProperty();
                    portProperty.Index = 0;
                    portProperty.Desc = item["Description"].ToString();
                    portProperty.DeviceId = item["DeviceID"].ToString();
                    portProperty.PnpDeviceId = item["PNPDeviceID"].ToString();
                    if (portProperty.Desc.Contains(virtualName))
                    {
                        return portProperty;
                    }
                }
            }
            catch
            {
                Trace.WriteLine("Fail to detect port");
                return null;
            }
            return null;
        }

        /// <summary>
        /// The match is a plain substring test, so the first port in WMI enumeration order whose
        /// PnP id contains pid is returned; Index is always 0 here.
        /// </summary>
        private PortProperty AutoDetectPortPid(string pid)
        {
            ManagementScope connectionScope = new ManagementScope();
            SelectQuery serialQuery = new SelectQuery("SELECT * FROM Win32_SerialPort");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(connectionScope, serialQuery);
            try
            {
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject item in results)
                    {
                        PortProperty portProperty = new PortProperty();
                        portProperty.Index = 0;
                        portProperty.Desc = item["Description"].ToString();
                        portProperty.DeviceId = item["DeviceID"].ToString();
                        portProperty.PnpDeviceId = item["PNPDeviceID"].ToString();
                        if (portProperty.PnpDeviceId.Contains(pid))
                        {
                            return portProperty;
                        }
                    }
                }
            }
            catch
            {
                Trace.WriteLine("Fail to detect port");
                return null;
            }
            finally
            {
                searcher.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Returns an empty list when nothing matches and null only when the scan throws, which
        /// CheckPortAvailability treats differently.
        /// </summary>
        public List<PortProperty> ListPortPid(string pid)
        {
            ManagementScope connectionScope = new ManagementScope();
            SelectQuery serialQuery = new SelectQuery("SELECT * FROM Win32_SerialPort");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(connectionScope, serialQuery);
            List<PortProperty> listPort = new List<PortProperty>();
            int i = 0;
            try
            {
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject item in results)
                    {
                        PortProperty portProperty = new PortProperty();
                        // Index counts only matching ports: if ports A, B and C are enumerated and
                        // only A and C match, they get 0 and 1.
                        portProperty.Index = i;
                        portProperty.Desc = item["Description"].ToString();
                        portProperty.DeviceId = item["DeviceID"].ToString();
                        portProperty.PnpDeviceId = item["PNPDeviceID"].ToString();
                        if (portProperty.PnpDeviceId.Contains(pid))
                        {
                            listPort.Add(portProperty);
                            i++;
                        }
                    }
                }
                return listPort;
            }
            catch
            {
                Trace.WriteLine("Fail to detect port");
                return null;
            }
            finally
            {
                searcher.Dispose();
            }
        }

        /// <summary>
        /// Filters in WQL first and then again with Contains, which matters because '_' in a LIKE
        /// pattern matches any character while Contains needs the exact text; each result takes
        /// InstrumentName from portProperty.
        /// </summary>
        public List<PortProperty> ListPortPid(PortProperty portProperty, string pid)
        {
            ManagementScope connectionScope = new ManagementScope();
            // With a null pid EscapeWql gives null, the pattern becomes '%%' and matches every
            // port, and the Contains below throws, so the catch returns null.
            SelectQuery serialQuery = new SelectQuery("SELECT * FROM Win32_SerialPort WHERE PNPDeviceID LIKE '%" + EscapeWql(pid) + "%'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(connectionScope, serialQuery);
            List<PortProperty> listPort = new List<PortProperty>();
            int i = 0;
            try
            {
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject item in results)
                    {
                        PortProperty port = new PortProperty();
                        port.InstrumentName = portProperty.InstrumentName;
                        port.Index = i;
                        port.Desc = item["Description"].ToString();
                        port.DeviceId = item["DeviceID"].ToString();
                        port.PnpDeviceId = item["PNPDeviceID"].ToString();
                        if (port.PnpDeviceId.Contains(pid))
                        {
                            listPort.Add(port);
                            i++;
                        }
                    }
                }
                return listPort;
            }
            catch
            {
                Trace.WriteLine("Fail to detect port");
                return null;
            }
            finally
            {
                searcher.Dispose();
            }
        }

        /// <summary>
        /// Keeps every port whose PnP id contains the text "PID", numbering Index among the kept
        /// ports only.
        /// </summary>
        public List<PortProperty> GetConnectedUsb()
        {
            ManagementScope connectionScope = new ManagementScope();
            SelectQuery serialQuery = new SelectQuery("SELECT * FROM Win32_SerialPort");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(connectionScope, serialQuery);
            List<PortProperty> listPort = new List<PortProperty>();
            int i = 0;
            try
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    PortProperty portProperty = new PortProperty();
                    portProperty.Index = i;
                    portProperty.Desc = item["Description"].ToString();
                    portProperty.DeviceId = item["DeviceID"].ToString();
                    portProperty.PnpDeviceId = item["PNPDeviceID"].ToString();
                    if (portProperty.PnpDeviceId.Contains("PID"))
                    {
                        listPort.Add(portProperty);
                        i++;
                    }
                }
                return listPort;
            }
            catch
            {
                Trace.WriteLine("Fail to detect port");
                return null;
            }
        }

        /// <summary>
        /// Writes into and returns the passed object itself; with several matches the last one
        /// enumerated wins, with none it comes back unchanged, and after a failure it may be partly
        /// updated.
        /// </summary>
        public PortProperty GetSinglePortProperty(PortProperty portProperty, string pid)
        {
            ManagementScope connectionScope = new ManagementScope();
            SelectQuery serialQuery = new SelectQuery("SELECT * FROM Win32_SerialPort WHERE PNPDeviceID LIKE '%" + EscapeWql(pid) + "%'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(connectionScope, serialQuery);
            try
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    portProperty.Desc = item["Description"].ToString();
                    portProperty.DeviceId = item["DeviceID"].ToString();
                    portProperty.PnpDeviceId = item["PNPDeviceID"].ToString();
                }
            }
            catch
            {
                Trace.WriteLine("Fail to detect port");
            }
            return portProperty;
        }

        /// <summary>
        /// Doubles backslashes and escapes single quotes so the value stays inside the quoted LIKE
        /// literal.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }


        /// <summary>
        /// SerialPort raises this on a worker thread, so DataReceivedEvent handlers also run there.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            CommunicationInfoEventArgs comInfo = new CommunicationInfoEventArgs();
            int[] serialBuffer = new int[256];
            char[] serialData = new char[256];
            byte[] serialByte = new byte[256];
            int serialSize = 0;
            int i = 0;
            int j = 0;
            SerialPort sp = (SerialPort)sender;
            if (sp.IsOpen)
            {
                //assuming best case scenario
                //as long as the data is available to be read, it will be read into buffer
                //loop will end once no more data available, or number of characters read reaches maximum size
                while (sp.BytesToRead > 0)
                {
                    // At most 256 bytes are taken per event; any further bytes stay in the port
                    // buffer for a later DataReceived.
                    if (serialSize < 256)
                    {
                        serialBuffer[serialSize] = sp.ReadByte();
                        serialSize++;
                    }
                    else
                    {
                        break;
                    }
                }
                //data are convert to character in char array
                while (i < serialSize)
                {
                    // Convert.ToChar maps each byte value 0 to 255 to the character with the same
                    // code, so no text decoding takes place.
                    serialData[i] = Convert.ToChar(serialBuffer[i]);
                    i++;
                }
                //populate serialByte with the data readahead
                for (; j < serialSize; j++)
                {
                    serialByte[j] = Convert.ToByte(serialBuffer[j]);
                }

                // serialData always has 256 slots, so unfilled slots add '\0' characters: for the
                // 5 bytes "ab\ncd" the pieces are "ab" and "cd" followed by 251 '\0' characters.
                string dataString = String.Join("", serialData);
                string[] buffer = dataString.Split('\n');

                // SerialByte is the full 256-entry int buffer, not trimmed to serialSize, so
                // handlers need the piece texts to know how much is real data.
                comInfo.SerialByte = serialBuffer;
                comInfo.ConvertByte = serialByte;
                comInfo.SerialText = buffer;


                //on flow consideration
                while ((comInfo.Lines <= (comInfo.SerialText.Length - 1)))
                {
                    DataReceived(comInfo);
                    comInfo.Lines += 1;
                }
            }
        }

        private void DataReceived(CommunicationInfoEventArgs e)
        {
            if (DataReceivedEvent != null)
            {
                DataReceivedEvent(this, e);
            }
        }

        /// <summary>
        /// The WMI query fires for any device removal on the machine, so the port list is rescanned
        /// by PID and the event passes on only when the connected port is gone.
        /// </summary>
        private void DeviceRemoved(object sender, EventArrivedEventArgs e)
        {
            if (!CheckPortAvailability(m_pidUsed, m_portUsed))
            {
                DeviceRemoved(e);
            }
        }

        /// <summary>
        /// Passes the WMI event arguments on as the EventArgs of DeviceRemovedEvent.
        /// </summary>
        private void DeviceRemoved(EventArrivedEventArgs e)
        {
            if (DeviceRemovedEvent != null)
            {
                DeviceRemovedEvent(this, e);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases anything: the serial port and the watcher, each skipped
        /// when null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_serialPortFM != null)
                    m_serialPortFM.Dispose();

                if (m_removeWatcher != null)
                    m_removeWatcher.Dispose();
            }
        }
    }
}

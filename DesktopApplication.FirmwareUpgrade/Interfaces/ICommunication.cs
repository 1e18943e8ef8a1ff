/*
 * Declares a disposable connection: ports are looked up by a pid string, then connected to and
 * written with byte buffers, while incoming data and device removal arrive through events.
 */
using DesktopApplication.FirmwareUpgrade.Events;
using DesktopApplication.FirmwareUpgrade.Model;
using System;
using System.Collections.Generic;

namespace DesktopApplication.FirmwareUpgrade.Interfaces
{
    public interface ICommunication : IDisposable
    {
        event EventHandler<CommunicationInfoEventArgs> DataReceivedEvent;
        event EventHandler DeviceRemovedEvent;
        string Connect(string pid);
        bool Connect(PortProperty targetPort);
        bool Disconnect();
        bool CheckPidAvailability(string pid);
        bool CheckPortAvailability(string pid, PortProperty targetPort);
        List<PortProperty> ListPortPid(string pid);
        List<PortProperty> ListPortPid(PortProperty portProperty, string pid);
        List<PortProperty> GetConnectedUsb();
        PortProperty GetSinglePortProperty(PortProperty portProperty, string pid);
        /// <summary>
        /// Sends count bytes of buffer starting at offset, in the same argument order as
        /// Stream.Write, and reports the outcome as a bool.
        /// </summary>
        bool Write(byte[] buffer, int offset, int count);
    }
}

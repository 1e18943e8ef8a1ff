using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DesktopApplication.FirmwareUpgrade;
using DesktopApplication.FirmwareUpgrade.Events;
using DesktopApplication.FirmwareUpgrade.Interfaces;
using DesktopApplication.FirmwareUpgrade.Model;

namespace DesktopApplication.Tests
{
    /// <summary>
    /// Test double of an instrument on the serial line: records every write and answers each
    /// command as FirmwareUpgradeCommands says, from its own thread as a serial port would.
    /// </summary>
    internal sealed class FakeInstrument : ICommunication
    {
        /// <summary>
        /// Replies are queued here and raised from r_replyThread, so DataReceivedEvent never fires
        /// on the thread that called Write.
        /// </summary>
        private readonly BlockingCollection<byte[]> r_replies = new BlockingCollection<byte[]>();
        private readonly List<byte[]> r_writes = new List<byte[]>();
        private readonly Thread r_replyThread;
        /// <summary>
        /// Counts replies queued but not yet delivered; Idle is true only when this is zero.
        /// </summary>
        private int m_pending;
        /// <summary>
        /// Running total of payload bytes over every data frame this instance has answered; it is
        /// never reset.
        /// </summary>
        private uint m_imageSize;

        public FakeInstrument()
        {
            // A background thread does not keep the test process alive; its loop ends once Dispose
            // calls CompleteAdding and the queue drains.
            r_replyThread = new Thread(Reply) { IsBackground = true };
            r_replyThread.Start();
        }

        public event EventHandler<CommunicationInfoEventArgs> DataReceivedEvent;
        public event EventHandler DeviceRemovedEvent { add { } remove { } }

        /// <summary>
        /// The answer to a data frame (not the last one); the acknowledgement unless set.
        /// </summary>
        public Func<byte[], byte[]> AnswerDataFrame = frame => FirmwareUpgradeCommands.DataDownloadAck;

        /// <summary>
        /// Write throws, as a port that has gone away does.
        /// </summary>
        public bool WriteFails;

        /// <summary>
        /// No command is answered.
        /// </summary>
        public bool Silent;

        public List<byte[]> Writes
        {
            // Returns a copy taken under the lock, so callers can enumerate it while writes keep
            // arriving.
            get { lock (r_writes) { return r_writes.ToList(); } }
        }

        public bool Idle
        {
            get { return Volatile.Read(ref m_pending) == 0; }
        }

        public bool Write(byte[] buffer, int offset, int count)
        {
            // Copies the written slice, so later reuse of the caller's buffer does not change what
            // was recorded.
            var command = buffer.Skip(offset).Take(count).ToArray();
            lock (r_writes)
            {
                // Recorded before the failure check, so a failing write still shows in Writes.
                r_writes.Add(command);
            }
            if (WriteFails)
            {
                throw new IOException("The port is closed.");
            }
            // The answer, including AnswerDataFrame, is computed on the writer's thread; only
            // delivery is deferred.
            var answer = Silent ? null : Answer(command);
            if (answer != null)
            {
                // Incremented before queuing, so Idle cannot read zero while a reply sits in the
                // queue.
                Interlocked.Increment(ref m_pending);
                r_replies.Add(answer);
            }
            return true;
        }

        private byte[] Answer(byte[] command)
        {
            if (IsFrame(command, FirmwareUpgradeCommands.DataDownloadPrefix))
            {
                // The 8 bytes are two length bytes, two prefix bytes and four CRC bytes; the rest
                // is payload.
                m_imageSize += (uint)(command.Length - 8);
                return AnswerDataFrame(command);
            }
            if (IsFrame(command, FirmwareUpgradeCommands.LastDataDownloadPrefix))
            {
                m_imageSize += (uint)(command.Length - 8);
                // The first four bytes of LastDataAck, then the summed payload size as four bytes
                // in BitConverter order, e.g. 256 + 256 + 88 = 600.
                return FirmwareUpgradeCommands.LastDataAck.Take(4).Concat(BitConverter.GetBytes(m_imageSize)).ToArray();
            }
            var answers = new[]
            {
                Tuple.Create(FirmwareUpgradeCommands.FwUpgradeMode, FirmwareUpgradeCommands.FwUpgradeModeOk),
                Tuple.Create(FirmwareUpgradeCommands.EepromAndFwUpgrade, FirmwareUpgradeCommands.EepromAndFwUpgradeOk),
                Tuple.Create(FirmwareUpgradeCommands.StartDownload, FirmwareUpgradeCommands.StartDownloadAck),
                Tuple.Create(FirmwareUpgradeCommands.EndDownload, FirmwareUpgradeCommands.EndDownloadAck),
                Tuple.Create(FirmwareUpgradeCommands.Reboot, FirmwareUpgradeCommands.RebootAck),
                Tuple.Create(FirmwareUpgradeCommands.Abort, FirmwareUpgradeCommands.AbortAck),
                Tuple.Create(FirmwareUpgradeCommands.QuitUpgradeMode, FirmwareUpgradeCommands.QuitUpgradeModeAck)
            };
            // Only an exact byte-for-byte match is answered; any other command gets no reply.
            return answers.Where(pair => pair.Item1.SequenceEqual(command)).Select(pair => pair.Item2).FirstOrDefault();
        }

        /// <summary>
        /// A data frame: two length bytes, then the prefix.
        /// </summary>
        internal static bool IsFrame(byte[] command, byte[] prefix)
        {
            // Frames of 8 bytes or fewer carry no payload and never match; only the first two
            // prefix bytes are compared.
            return command.Length > 8 && command[2] == prefix[0] && command[3] == prefix[1];
        }

        private void Reply()
        {
            foreach (var reply in r_replies.GetConsumingEnumerable())
            {
                // Copied once, so an unsubscribe between the check and the call cannot leave a
                // null handler.
                var handler = DataReceivedEvent;
                if (handler != null)
                {
                    // Each byte becomes the char of the same code, the way serial text arrives.
                    var text = new string(reply.Select(b => (char)b).ToArray());
                    handler(this, new CommunicationInfoEventArgs { ConvertByte = reply, SerialText = new[] { text }, Lines = 0 });
                }
                // Decremented only after the handler returns, so Idle stays false while a reply is
                // being handled.
                Interlocked.Decrement(ref m_pending);
            }
        }

        public void Dispose()
        {
            r_replies.CompleteAdding();
        }

        /// <summary>
        /// Connection members are not supported by this double and throw.
        /// </summary>
        public string Connect(string pid) { throw new NotSupportedException(); }
        public bool Connect(PortProperty targetPort) { throw new NotSupportedException(); }
        public bool Disconnect() { throw new NotSupportedException(); }
        public bool CheckPidAvailability(string pid) { throw new NotSupportedException(); }
        public bool CheckPortAvailability(string pid, PortProperty targetPort) { throw new NotSupportedException(); }
        public List<PortProperty> ListPortPid(string pid) { throw new NotSupportedException(); }
        public List<PortProperty> ListPortPid(PortProperty portProperty, string pid) { throw new NotSupportedException(); }
        public List<PortProperty> GetConnectedUsb() { throw new NotSupportedException(); }
        public PortProperty GetSinglePortProperty(PortProperty portProperty, string pid) { throw new NotSupportedException(); }
    }
}

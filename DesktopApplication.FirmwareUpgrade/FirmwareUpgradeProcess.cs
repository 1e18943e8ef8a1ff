/*
 * Drives a firmware upgrade of a connected instrument as a request-and-reply state machine over an
 * ICommunication link. StartFwUpgrade reads the whole firmware file into memory, subscribes to the
 * link's data-received and device-removed events, and starts a worker thread. That thread sends
 * the first command and then only waits, up to 60 seconds, for the run to end. Each reply arrives
 * through DataReceivedEvent, where Done compares it with the answer expected in m_state, picks the
 * next state, and either calls StateMachine to send that state's command or sends the next
 * firmware block with a CRC32. The run flags, state, offset and retry count are shared between the
 * worker thread and the event handlers, and EndFirmwareUpgrade unsubscribes and releases the
 * waiting worker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DesktopApplication.Common.Models;
using DesktopApplication.FirmwareUpgrade.Enums;
using DesktopApplication.FirmwareUpgrade.Events;
using DesktopApplication.FirmwareUpgrade.Interfaces;
using DesktopApplication.FirmwareUpgrade.Model;
using Prism.Mvvm;

namespace DesktopApplication.FirmwareUpgrade
{
    /// <summary>
    /// To handle all functions to update firmware.
    /// </summary>
    public class FirmwareUpgradeProcess : BindableBase, IDisposable
    { 
        /// <summary>
        /// True from the start of the worker thread until EndFirmwareUpgrade runs; Done ignores
        /// every reply while it is false, and GetInfo parses replies only while it is false.
        /// </summary>
        public bool FwUpgradeRun { get; private set; }

        /// <summary>
        /// Set only when the Complete state is reached and cleared at the start of each run;
        /// EndFirmwareUpgrade leaves it set, so it tells whether the last run finished.
        /// </summary>
        public bool FwUpgradeDone { get; private set; }

        /// <summary>
        /// Setting this property raises PropertyChanged, but the class writes m_state directly, so
        /// its own transitions are reported only through FwUpgradeStateEvent.
        /// </summary>
        public FirmwareUpgradeStates State
        {
            get { return m_state; }
            set 
            { 
                m_state = value;
                RaisePropertyChanged("State");
            }
        }

        /// <summary>
        /// Only the final block can be shorter than this; for example, a 600-byte file goes out as
        /// blocks of 256, 256 and 88 bytes.
        /// </summary>
        const uint BLOCKSIZE = 256;       // number of bytes for one data block
        /// <summary>
        /// Matches the two bytes BitConverter produces for the ushort packet length, which does not
        /// count these two bytes itself.
        /// </summary>
        const uint USBLENGTHSIZE = 2;     // number of bytes for usb packet length
        const uint CRCLENGTH = 4;         // number of bytes for the crc
        /// <summary>
        /// With a limit of four, a block is resent for the first four retry replies and the fifth
        /// turns into the error state; the count returns to zero when a block is acknowledged.
        /// </summary>
        const uint MAXRETRY = 4;          // maximum number of retries for one block

        #region Private Fields

        /// <summary>
        /// All commands are written to this link, and its events drive Done.
        /// </summary>
        private readonly ICommunication r_communication;
        /// <summary>
        /// Its Name or AlternateName chooses the reply interpreter in
        /// GetInstrumentInfoInterpretation.
        /// </summary>
        private readonly Instrument r_selectedInstrument;
        /// <summary>
        /// Set by EndFirmwareUpgrade to release the worker thread's wait before the 60-second
        /// limit.
        /// </summary>
        private readonly AutoResetEvent r_timeout;
        private InstrumentConfiguration m_comSetting;
        private byte[] m_firmwareData;
        /// <summary>
        /// Holds the maximum uint value until a file is read; ReadBinFile sets it to the number of
        /// bytes read, and ending a run does not reset it.
        /// </summary>
        private uint m_firmwareDataSize = 0xffffffff;
        /// <summary>
        /// Index of the first byte of the block being sent; it grows by BLOCKSIZE only when the
        /// instrument acknowledges a block, so a retry resends the same bytes.
        /// </summary>
        private uint m_addressOffset;
        private Thread m_fwUpdateThread;
        private FirmwareInstrumentInfo m_info;
        /// <summary>
        /// Number of resends already made for the current block.
        /// </summary>
        private uint m_retryCount;
        private FirmwareUpgradeStates m_state;
        
        #endregion

        #region Public Members

        /// <summary>
        /// Set from outside to request an abort; StateMachine clears it when it turns the pending
        /// state into MlFwStateAbort, and Done also checks it in the StartDownload, DataDownload
        /// and LastData states.
        /// </summary>
        public bool IsAborted;

        #endregion

        #region Public Events

        /// <summary>
        /// Raised with a null sender and the current state after each reply Done handles, on
        /// timeout, when the device is removed, and when the firmware file is missing.
        /// </summary>
        public event EventHandler<FirmwareUpgradeStates> FwUpgradeStateEvent; 

        #endregion

        #region Public Functions
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="communication"></param>
        /// <param name="comSetting"></param>
        public FirmwareUpgradeProcess(ICommunication communication, InstrumentConfiguration comSetting, Instrument instrument)
        {
            this.r_communication = communication;
            this.m_comSetting = comSetting;
            this.m_info = new FirmwareInstrumentInfo();
            // Created unsignalled so the worker's wait blocks until EndFirmwareUpgrade sets it.
            r_timeout = new AutoResetEvent(false);
            this.r_selectedInstrument = instrument;
        }

        /// <summary>
        /// FwUpdateThread contains all the functions to update the firmware
        /// </summary>
        private void FwUpdateThread()
        {
            // After sending the first command this thread only blocks, because all later steps run
            // in the event handlers on the link's thread.
            try
            {
                FwUpgradeRun = true;
                FwUpgradeDone = false;
                // An end signalled by an earlier run that nobody waited for must not cut this
                // run's wait short.
                r_timeout.Reset();

                // start the process with StartUpgrade
                m_state = FirmwareUpgradeStates.MlFwStateStartUpgrade;
                // Sends the command that puts the instrument into upgrade mode; Done handles its
                // reply in the StartUpgrade case.
                StateMachine();

                // The 60 seconds cover the whole run, not one block: if EndFirmwareUpgrade has not
                // been called by then, the run is reported as timed out and ended, even if blocks
                // are still being acknowledged.
                if (!r_timeout.WaitOne(60*1000))
                {
                    m_state = FirmwareUpgradeStates.MlFwStateTimeout;
                    FwUpgradeState();
                    EndFirmwareUpgrade();
                }
            }
            catch (Exception)
            {
                // An exception from the first command or the wait ends the run without raising a
                // state event.
                EndFirmwareUpgrade();
            }
        }

        /// <summary>
        /// Compare the version Number
        /// </summary>
        /// <param name="curVer"></param>
        /// <param name="tarVer"></param>
        /// <returns>true : tarVer is the latest version
        /// false : curVer is the latest version</returns>
        public bool CompareFwVersion(string curVer, string tarVer)
        {
            string[] currentVer = curVer.Split('.');
            string[] targetVer = tarVer.Split('.');

            //Major Version
            if (Convert.ToUInt32(targetVer[0]) > Convert.ToUInt32(currentVer[0]))
            {
                return true;
            }
            if (Convert.ToUInt32(targetVer[0]) < Convert.ToUInt32(currentVer[0]))
            {
                return false;
            }

            //Minor Version
            if (Convert.ToUInt32(targetVer[1]) > Convert.ToUInt32(currentVer[1]))
            {
                return true;
            }
            if (Convert.ToUInt32(targetVer[1]) < Convert.ToUInt32(currentVer[1]))
            {
                return false;
            }

            //Revision
            if (Convert.ToUInt32(targetVer[2]) > Convert.ToUInt32(currentVer[2]))
            {
                return true;
            }
            if (Convert.ToUInt32(targetVer[2]) < Convert.ToUInt32(currentVer[2]))
            {
                return false;
            }

            //Build
            if (Convert.ToUInt32(targetVer[3]) > Convert.ToUInt32(currentVer[3]))
            {
                return true;
            }     

            // Reached when the build numbers also tie, so an identical version does not count as
            // newer.
            return false;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Loads the whole file into m_firmwareData and sets m_firmwareDataSize; when the file does
        /// not exist it returns false and leaves both untouched.
        /// </summary>
        private bool ReadBinFile(string filePath)
        {
            long length;
            if (File.Exists(filePath))
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open))
                {
                    length = stream.Length;
                    using (var reader = new BinaryReader(stream))
                    {
                        m_firmwareData = reader.ReadBytes((int)length);
                        m_firmwareDataSize = (uint)m_firmwareData.Length;
                    }
                }

                // After reading, the directory holding the file is deleted recursively with
                // everything in it, so the firmware file is gone and a second call with the same
                // path returns false.
                string tempPath = Path.GetDirectoryName(filePath);
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                }

                return true;                                    // read file successfully
            }
            else
            {
                return false;   
            }
        }

        /// <summary>
        /// Handle all the states
        /// </summary>
        private void StateMachine()
        {
            // An abort request overrides whatever state is pending. The flag is cleared so it acts
            // once, the Abort command is sent below, and Done then moves through QuitUpgradeMode
            // to EndFirmwareUpgrade on the next two non-zero replies.
            if (IsAborted)
            {
                IsAborted = false;
                Trace.WriteLine("Set the process state to ML_FW_STATE_ABORT");
                m_state = FirmwareUpgradeStates.MlFwStateAbort;
            }

            Trace.WriteLine("State in StateMachine: " + m_state);

            // Each case sends the command for the state just entered, if there is one; the reply
            // comes back through DataReceivedEvent and Done picks the next state, so apart from
            // RestartUpgrade this method never steps on by itself.
            switch (m_state)
            {
                default:
                    break;
                case FirmwareUpgradeStates.MlFwStateInitial:
                    {
                        Trace.WriteLine("Execute process ML_FW_STATE_INITIAL");        // go to FW upgrade mode initial
                        break;
                    }
                case FirmwareUpgradeStates.MlFwStateStartDownload:
                    {
                        Trace.WriteLine("Execute process ML_FW_STATE_START_DOWNLOAD"); // start to download
                        Trace.WriteLine("Execute function self.write with parameter data : " + FirmwareUpgradeCommands.StartDownload);
                        r_communication.Write(FirmwareUpgradeCommands.StartDownload, 0, FirmwareUpgradeCommands.StartDownload.Length);             // send the start download
                        break;
                    }
                case FirmwareUpgradeStates.MlFwStateDataDownload:
                    Trace.WriteLine("Execute process ML_FW_STATE_DATA_DOWNLOAD");      // start process the download
                    GetNextChunkAndTransmit();
                    break;
                // Nothing is sent here, because Done writes the EndDownload command itself once
                // the last block's reply reports the full size.
                case FirmwareUpgradeStates.MlFwStateEndDownload:
                    Trace.WriteLine("Execute process ML_FW_STATE_END_DOWNLOAD");       // end the all download
                    break;
                case FirmwareUpgradeStates.MlFwStateReboot:
                    Trace.WriteLine("Execute process ML_FW_STATE_REBOOT");             // reboot instrument
                    Trace.WriteLine("Execute function self.write with parameter data : " + FirmwareUpgradeCommands.Reboot);
                    r_communication.Write(FirmwareUpgradeCommands.Reboot, 0, FirmwareUpgradeCommands.Reboot.Length);                                               // send the reboot
                    break;
                case FirmwareUpgradeStates.MlFwStateComplete:
                    Trace.WriteLine("Execute process ML_FW_STATE_COMPLETE");           // setting process complete;  
                    // Set before EndFirmwareUpgrade, which clears FwUpgradeRun and releases the
                    // worker's wait.
                    FwUpgradeDone = true;
                    EndFirmwareUpgrade();                                                                   // reset the process
                    break;
                case FirmwareUpgradeStates.MlFwStateAbort:
                    Trace.WriteLine("Execute process ML_FW_STATE_ABORT");              // aborting process:
                    Trace.WriteLine("Execute function self.write with parameter data : " + FirmwareUpgradeCommands.Abort);
                    r_communication.Write(FirmwareUpgradeCommands.Abort, 0, FirmwareUpgradeCommands.Abort.Length);                                                 // send the abort
                    break;
                case FirmwareUpgradeStates.MlFwStateQuitUpgradeMode:
                    Trace.WriteLine("Execute process ML_FW_STATE_QUIT_UPGRADE_MODE");
                    Trace.WriteLine("Execute function self.write with parameter data : " + FirmwareUpgradeCommands.QuitUpgradeMode);
                    r_communication.Write(FirmwareUpgradeCommands.QuitUpgradeMode, 0, FirmwareUpgradeCommands.QuitUpgradeMode.Length);
                    break;
                case FirmwareUpgradeStates.MlFwStateStartUpgrade:                      // this is the case/menu for the ML_FW_STATE_START_UPGRADE
                    Trace.WriteLine("Execute process ML_FW_STATE_START_UPGRADE");      // initialize the upgrade mode
                    r_communication.Write(FirmwareUpgradeCommands.FwUpgradeMode, 0, FirmwareUpgradeCommands.FwUpgradeMode.Length);
                    break;
                case FirmwareUpgradeStates.MlFwStateUpgradeCommand:
                    Trace.WriteLine("Execute process ML_FW_STATE_UPGRADE_COMMAND");
                    r_communication.Write(FirmwareUpgradeCommands.EepromAndFwUpgrade, 0, FirmwareUpgradeCommands.EepromAndFwUpgrade.Length);
                    break;
                case FirmwareUpgradeStates.MlFwStateError:
                    Trace.WriteLine("Execute process ML_FW_STATE_ERROR");              // aborting process with error:
                    // The instrument is told to reboot and the run ends at once, so no reply to
                    // this Reboot is processed.
                    r_communication.Write(FirmwareUpgradeCommands.Reboot, 0, FirmwareUpgradeCommands.Reboot.Length);
                    EndFirmwareUpgrade();                                                                                  // reset the process
                    break;
                case FirmwareUpgradeStates.MlFwStateRestartUpgrade:
                    // Restarts the whole handshake from the upgrade-mode command; Done comes here
                    // when the reply to EepromAndFwUpgrade does not match.
                    m_state = FirmwareUpgradeStates.MlFwStateStartUpgrade;
                    StateMachine();                                                    // call statemachine again
                    break;
                // These states send nothing: GetNextChunkAndTransmit sets LastData, which then
                // waits for its reply, and the others are only reported.
                case FirmwareUpgradeStates.MlFwStateLastData:
                case FirmwareUpgradeStates.MlFwStateRemainingData:
                case FirmwareUpgradeStates.MlFwStateFilenotfound:
                case FirmwareUpgradeStates.MlFwStateTimeout:
                    break;
                // Reached from DeviceRemovedEvent; no command is written, only the run state is
                // reset.
                case FirmwareUpgradeStates.MlFwStateDisconnected:
                    EndFirmwareUpgrade();
                    break;
            }
        }

        /// <summary>
        /// To set the global variables and start the thread
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool StartFwUpgrade(string filePath)
        {
            // The thread object is created even when the file is missing, but it is started only
            // after the file has been read.
            m_fwUpdateThread = new Thread(FwUpdateThread);

            // The handlers are attached before the thread starts, so the reply to the first
            // command cannot arrive before anyone is listening.
            if (ReadBinFile(filePath))
            {
                // Subscribe to USB DataReceived event
                r_communication.DataReceivedEvent += DataReceivedEvent;                                               

                // Subscribe to USB Removed event
                r_communication.DeviceRemovedEvent += DeviceRemovedEvent;

                // start the upgrade process
                m_fwUpdateThread.Start();
                
                return true;
            }

            // Reports the missing file through the event; nothing was subscribed, so nothing needs
            // undoing.
            m_state = FirmwareUpgradeStates.MlFwStateFilenotfound;
            FwUpgradeState();
            return false;
        }

        /// <summary>
        /// Set all the process variables back to the initial stage
        /// </summary>
        private void EndFirmwareUpgrade()
        {
            // Unsubscribe from USB DataReceived event
            r_communication.DataReceivedEvent -= DataReceivedEvent;

            // Unsubscribe from USB Removed event
            r_communication.DeviceRemovedEvent -= DeviceRemovedEvent;

            // With the flag cleared, Done drops any reply that is still being handled.
            FwUpgradeRun = false;
            m_firmwareData = null;
            m_addressOffset = 0;
            m_fwUpdateThread = null;
            // Wakes FwUpdateThread so it returns without reporting a timeout; m_state,
            // m_retryCount and m_firmwareDataSize keep their values.
            r_timeout.Set();
        }

        /// <summary>
        /// Builds one packet from the bytes at m_addressOffset and writes it; it is called for the
        /// first block when the download starts, after each acknowledgement, and for each retry.
        /// </summary>
        private void GetNextChunkAndTransmit()
        {
            byte[] firmwareBlock = null;
            byte[] dataToSend = null;
            ushort packetLength = 0;
            byte[] packetLengthBytes = null;

            var crc = new CRC32();

            // less than one block
            if ((m_addressOffset + BLOCKSIZE) >= m_firmwareDataSize)
            {
                // This branch takes all remaining bytes when at most one block is left, including
                // exactly 256: with a 512-byte file, the block at offset 256 gives 256 + 256 >=
                // 512 and is sent as the last one, with LastDataDownloadPrefix.
                firmwareBlock = new byte[m_firmwareDataSize - m_addressOffset];
                Array.Copy(m_firmwareData, m_addressOffset, firmwareBlock, 0, m_firmwareDataSize - m_addressOffset);
                packetLength = (ushort) (FirmwareUpgradeCommands.LastDataDownloadPrefix.Length + firmwareBlock.Length + CRCLENGTH);
                // BitConverter gives two bytes in the machine's byte order; the length counts
                // prefix, data and CRC, but not these two bytes.
                packetLengthBytes = BitConverter.GetBytes(packetLength);
                dataToSend = new byte[packetLength + USBLENGTHSIZE];
                // Switching to LastData makes Done read the next reply as the address reached
                // rather than as a block acknowledgement.
                m_state = FirmwareUpgradeStates.MlFwStateLastData;

                Array.Copy(packetLengthBytes, dataToSend, packetLengthBytes.Length);
                Array.Copy(FirmwareUpgradeCommands.LastDataDownloadPrefix, 0, dataToSend, packetLengthBytes.Length, FirmwareUpgradeCommands.LastDataDownloadPrefix.Length);
                Array.Copy(firmwareBlock, 0, dataToSend, FirmwareUpgradeCommands.LastDataDownloadPrefix.Length + packetLengthBytes.Length, firmwareBlock.Length);
            }
            else
            {
                // A full block uses DataDownloadPrefix and leaves the state at DataDownload, so
                // the next reply is handled as a block acknowledgement.
                firmwareBlock = new byte[BLOCKSIZE];
                Array.Copy(m_firmwareData, m_addressOffset, firmwareBlock, 0, BLOCKSIZE);
                packetLength = (ushort)(FirmwareUpgradeCommands.DataDownloadPrefix.Length + firmwareBlock.Length + CRCLENGTH);
                packetLengthBytes = BitConverter.GetBytes(packetLength);
                dataToSend = new byte[packetLength + USBLENGTHSIZE];
                Array.Copy(packetLengthBytes, dataToSend, packetLengthBytes.Length);
                Array.Copy(FirmwareUpgradeCommands.DataDownloadPrefix, 0, dataToSend, packetLengthBytes.Length, FirmwareUpgradeCommands.DataDownloadPrefix.Length);
                Array.Copy(firmwareBlock, 0, dataToSend, FirmwareUpgradeCommands.DataDownloadPrefix.Length + packetLengthBytes.Length, firmwareBlock.Length);
            }

            byte[] crcSent = crc.Compute(dataToSend);
            // The CRC is computed over the whole buffer while its last four bytes are still zero,
            // then written into those four bytes. The packet is [2-byte
            // length][prefix][data][CRC]. With a 4-byte prefix, packetLength = 4 + 256 + 4 = 264, the
            // buffer is 266 bytes and the CRC lands at bytes 262 to 265.
            Array.Copy(crcSent, 0, dataToSend, packetLength - CRCLENGTH + USBLENGTHSIZE, CRCLENGTH);
            // Every call to this method comes from Done, so the write runs on the thread that
            // raised DataReceivedEvent.
            r_communication.Write(dataToSend, 0, dataToSend.Length);
        }

        /// <summary>
        /// method to find out the ML_StateType with given readBytes
        /// </summary>
        /// <param name="data"></param>
        private void Done(byte[] data)
        {
            // Runs for each reply on the thread that raised DataReceivedEvent; this check drops
            // replies that arrive after EndFirmwareUpgrade or before the worker sets the flag.
            if (!FwUpgradeRun)
            {
                return; // make sure the current state is not started
            }

            // A reply whose first byte is zero is ignored completely, with no state change and no
            // state event.
            if (data[0] == 0)
                return;

            //find out state with received data and given data mlStateType
            switch (m_state)
            {
                case FirmwareUpgradeStates.MlFwStateStartUpgrade:
                    // Array.Resize cuts the reply to the expected length or pads it with zeros, so
                    // only its leading bytes are compared; the caller's array is not changed.
                    Array.Resize(ref data, FirmwareUpgradeCommands.FwUpgradeModeOk.Length);
                    if (data.SequenceEqual(FirmwareUpgradeCommands.FwUpgradeModeOk))
                    {
                        m_state = FirmwareUpgradeStates.MlFwStateUpgradeCommand;
                    }
                    else
                    {
                        m_state = FirmwareUpgradeStates.MlFwStateError;
                    }
                    StateMachine();
                    break;
                case FirmwareUpgradeStates.MlFwStateUpgradeCommand:
                    Array.Resize(ref data, FirmwareUpgradeCommands.EepromAndFwUpgradeOk.Length);
                    if (data.SequenceEqual(FirmwareUpgradeCommands.EepromAndFwUpgradeOk))
                    {
                        m_state = FirmwareUpgradeStates.MlFwStateStartDownload;
                    }
                    else
                    {
                        // A mismatch here does not end the run; it sends the upgrade-mode command
                        // again.
                        m_state = FirmwareUpgradeStates.MlFwStateRestartUpgrade;
                    }
                    StateMachine();
                    break;
                case FirmwareUpgradeStates.MlFwStateStartDownload:
                    if (IsAborted)
                    {
                        m_state = FirmwareUpgradeStates.MlFwStateAbort;
                    }
                    else
                    {
                        Array.Resize(ref data, FirmwareUpgradeCommands.StartDownloadAck.Length);
                        if (data.SequenceEqual(FirmwareUpgradeCommands.StartDownloadAck))
                        {
                            m_state = FirmwareUpgradeStates.MlFwStateDataDownload;
                        }
                        else
                        {
                            m_state = FirmwareUpgradeStates.MlFwStateError;
                        }
                    }
                    StateMachine();
                    break;
                case FirmwareUpgradeStates.MlFwStateDataDownload:
                    if (IsAborted)
                    {
                        m_state = FirmwareUpgradeStates.MlFwStateAbort;
                        StateMachine();
                    }
                    else
                    {
                        // The later comparisons with RetryDownload, InvalidFile and FailedDownload
                        // are made on this same resized array.
                        Array.Resize(ref data, FirmwareUpgradeCommands.DataDownloadAck.Length);
                        if (data.SequenceEqual(FirmwareUpgradeCommands.DataDownloadAck))
                        {
                            m_retryCount = 0;
                            // The offset moves on only after an acknowledgement; for example, once
                            // the block at 256 is acknowledged, the next send starts at 512.
                            m_addressOffset += BLOCKSIZE;
                            GetNextChunkAndTransmit();
                        }
                        else if (data.SequenceEqual(FirmwareUpgradeCommands.RetryDownload))
                        {
                            if (m_retryCount < MAXRETRY)
                            {
                                // Resends the same block because the offset is unchanged; the
                                // counter is raised after the send.
                                GetNextChunkAndTransmit();
                                m_retryCount++;
                            }
                            else
                            {
                                m_state = FirmwareUpgradeStates.MlFwStateError;
                                StateMachine();
                            }
                        }
                        else if (data.SequenceEqual(FirmwareUpgradeCommands.InvalidFile))
                        {
                            // An invalid-file reply, a failed-download reply and any reply that is
                            // not recognised all end the run through the error state.
                            m_state = FirmwareUpgradeStates.MlFwStateError;
                            StateMachine();
                        }
                        else if (data.SequenceEqual(FirmwareUpgradeCommands.FailedDownload))
                        {
                            m_state = FirmwareUpgradeStates.MlFwStateError;
                            StateMachine();
                        }
                        else
                        {
                            m_state = FirmwareUpgradeStates.MlFwStateError;
                            StateMachine();
                        }
                    }
                    break;
                case FirmwareUpgradeStates.MlFwStateLastData:
                    if (IsAborted)
                    {
                        m_state = FirmwareUpgradeStates.MlFwStateAbort;
                        StateMachine();
                    }
                    else
                    {
                        // The reply must be at least eight bytes long; bytes 4 to 7 are read, in
                        // machine byte order, as the address the instrument reached, which must
                        // equal the file size, for example 600 for a 600-byte file.
                        var reachedAddress = BitConverter.ToUInt32(data, 4);
                        if (reachedAddress == m_firmwareDataSize)
                        {
                            // EndDownload is written here rather than in StateMachine, whose
                            // EndDownload case only traces.
                            r_communication.Write(FirmwareUpgradeCommands.EndDownload, 0, FirmwareUpgradeCommands.EndDownload.Length);            // send the end download
                            m_state = FirmwareUpgradeStates.MlFwStateEndDownload;
                        }
                        else
                        {
                            m_state = FirmwareUpgradeStates.MlFwStateError;
                            StateMachine();
                        }
                    }
                    break;
                case FirmwareUpgradeStates.MlFwStateEndDownload:
                    Array.Resize(ref data, FirmwareUpgradeCommands.EndDownloadAck.Length);
                    // A reply that does not match leaves the state unchanged, so the run waits for
                    // another reply or for the 60-second limit.
                    if (data.SequenceEqual(FirmwareUpgradeCommands.EndDownloadAck))
                    {
                        m_state = FirmwareUpgradeStates.MlFwStateReboot;
                        StateMachine();
                    }
                    break;
                case FirmwareUpgradeStates.MlFwStateReboot:
                    Array.Resize(ref data, FirmwareUpgradeCommands.RebootAck.Length);
                    // As with EndDownload, a reply that does not match is ignored and the state
                    // stays at Reboot.
                    if (data.SequenceEqual(FirmwareUpgradeCommands.RebootAck))
                    {
                        m_state = FirmwareUpgradeStates.MlFwStateComplete;
                        StateMachine();
                    }
                    break;
                case FirmwareUpgradeStates.MlFwStateAbort:
                    // Any non-zero reply to the Abort command moves on to leaving upgrade mode.
                    m_state = FirmwareUpgradeStates.MlFwStateQuitUpgradeMode;
                    StateMachine();
                    break;
                case FirmwareUpgradeStates.MlFwStateQuitUpgradeMode:
                    // The reply to QuitUpgradeMode ends the run.
                    EndFirmwareUpgrade();
                    break;
            }
            // Reports the state after each handled reply, including Complete, Error and Abort
            // steps, even when the run has just ended.
            FwUpgradeState();
        }

        /// <summary>
        /// show the state in String
        /// </summary>
        private void FwUpgradeState()
        {
            if (FwUpgradeStateEvent != null)
            {
                // Raised on the calling thread with a null sender, so handlers run before Done
                // returns.
                FwUpgradeStateEvent(null, m_state);
            }
        }

        private void DataReceivedEvent(object sender, EventArgs e)
        {
            // The cast throws if the link raises the event with any other EventArgs type.
            CommunicationInfoEventArgs evt = (CommunicationInfoEventArgs)e;
            var resultByte = evt.ConvertByte;
            var resultString = evt.SerialText;
            var line = evt.Lines;

            // GetInfo receives the text line at index Lines and does nothing while a run is
            // active; Done then handles the raw bytes.
            GetInfo(resultString[line], resultByte);

            Done(resultByte);                
        }

        /// <summary>
        /// To select the interpreter depending on the selected instrument
        /// </summary>
        /// <returns>IInstrumentInfoInterpretation Object</returns>
        private IInstrumentInfoInterpretation GetInstrumentInfoInterpretation()
        {
            // Stays null when the instrument matches neither pair of names.
            IInstrumentInfoInterpretation interpretation = null;
            // Either the Name or the AlternateName is enough to choose an interpreter.
            if (r_selectedInstrument.Name == "GasCleanSensor" || r_selectedInstrument.AlternateName == "Veridian")
            {
                interpretation = new GasCleanSensorInfo();
            }
             else if (r_selectedInstrument.Name == "CrossLabCS" || r_selectedInstrument.AlternateName == "Aeolus")
            {
                interpretation = new CrossLabCSInfo();
            }
            return interpretation;
        }

        private void GetInfo(string dataString, byte[] dataByte)
        {
            // The interpreter is chosen before the run check, so one is created for every reply.
            IInstrumentInfoInterpretation interpretation = GetInstrumentInfoInterpretation();

            // Connect-mode info is parsed only while no upgrade is running; during a run, replies
            // are left to Done.
            if (FwUpgradeRun)
            {
                return;
            }

            if (interpretation.ValidConnectModeInfo(dataString,dataByte))
            {
                m_info = interpretation.ConnectModeInfo(dataString,dataByte);
            }
        }

        private void DeviceRemovedEvent(object sender, EventArgs e)
        {
            // The state event is raised before StateMachine ends the run, and the Disconnected
            // case sends no command.
            m_state = FirmwareUpgradeStates.MlFwStateDisconnected;
            FwUpgradeState();
            StateMachine();
        }

        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
            // Calls Dispose(true) and then suppresses finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the AutoResetEvent is released here; the event subscriptions are removed by
        /// EndFirmwareUpgrade.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if(r_timeout != null)
                    r_timeout.Dispose();
            }
        }
        #endregion
    }
}

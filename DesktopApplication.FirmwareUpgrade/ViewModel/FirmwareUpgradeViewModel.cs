/*
 * Drives the firmware upgrade screen. It loads the instrument configuration from an embedded XML
 * resource, scans on a background worker for ports that match each configured Pid, and connects to
 * the chosen port. After connecting it sends the instrument's connect-mode bytes and turns the
 * reply into FirmwareInstrumentInfo. That starts a second worker, which picks the
 * highest-versioned local .fwf file and compares the device version with the cloud version.
 * Download and upgrade run in dialogs through the facade. Setters cascade: InstrumentConnected
 * drives the connect, refresh and port-selection state, and every SelectedPort change clears the
 * message bar.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Commands;
using Prism.Interactivity.InteractionRequest;
using System.ComponentModel.Composition;
using DesktopApplication.Common.ViewModels;
using System.Linq;
using Prism.Mvvm;
using System.Windows;
using System.Xml.Serialization;
using DesktopApplication.Common.Models;
using DesktopApplication.Common;
using DesktopApplication.FirmwareUpgrade.Model;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using Ninject.Syntax;
using DesktopApplication.FirmwareUpgrade.Interfaces;
using DesktopApplication.FirmwareUpgrade.Dialog.DialogFacade;
using DesktopApplication.FirmwareUpgrade.Dialog.DialogService;
using DesktopApplication.Common.Control;
using DesktopApplication.FirmwareUpgrade.Enums;

namespace DesktopApplication.FirmwareUpgrade.ViewModel
{
    /// <summary>
    /// NonShared makes MEF build a new view model for each import, so each view gets its own port
    /// list, connection and workers.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(FirmwareUpgradeViewModel))]
    public class FirmwareUpgradeViewModel : ViewModelBase
    {
        private List<String> m_defaultFirmwareFileNameList;
        private FirmwareInstrumentInfo m_firmwareInstrumentInfo;
        private ICommunication m_instrumentCommunication;
        private InstrumentConfiguration m_instrumentConfiguration;
        /// <summary>
        /// Written here and also by the ShowConnectButton, InstrumentConnected and PopulatePortList
        /// code paths, so its value reflects the last of these to run.
        /// </summary>
        private bool m_isEnablePortListSelection;
        private bool m_isInstrumentConnected;
        private string m_message = string.Empty;
        private List<PortProperty> m_portPropertyList;
        private string m_selectedFirmwareFile;
        private PortProperty m_selectedPort;
        private bool m_showConnectButton;
        private bool m_showRefreshButton;
        private bool m_isEnabledRefreshButton;
        private bool m_isShowBusyLoading;
        private bool m_showMessageBar;
        private bool m_showFirmwareVersionMatchedMessage;
        private bool m_showFirmwareVersionMatched;
        private bool m_showFirmwareVersionNotMatched;
        private string m_firmwareVersionMessage;

        /// <summary>
        /// Both workers are created on first use and then reused; a start request made while a
        /// worker is busy is dropped, not queued.
        /// </summary>
        private BackgroundWorker m_populatePortListWorker;
        private BackgroundWorker m_checkDefaultFirmwareFileWorker;

        /// <summary>
        /// Taken from the loaded configuration; its order decides which instrument wins when
        /// several Pids occur in one port id.
        /// </summary>
        public List<Instrument> InstrumentList { get; set; }

        /// <summary>
        /// A concrete facade created with the view model rather than imported, so every dialog and
        /// message from this screen goes through this one instance.
        /// </summary>
        private readonly IDialogFacade r_dialogFacade = new DialogFacade();

        /// <summary>
        /// SelectedPort, FirmwareInstrumentInfo and InstrumentConnected already hold these default
        /// values, so their setters raise no change events and trigger no cascades here.
        /// </summary>
        [ImportingConstructor]
        public FirmwareUpgradeViewModel()
        {
            SelectedPort = null;
            FirmwareInstrumentInfo = null;
            InstrumentConnected = false;
            ConnectCommand = new DelegateCommand(ConnectButtonClicked);
            DisconnectCommand = new DelegateCommand(DisconnectButtonClicked);
            RefreshCommand = new DelegateCommand(RefreshButtonClicked);
            GetLatestFirmwareCommand = new RelayCommand(GetLatestFirmwareButtonClicked);
            StartFirmwareUpgradeCommand = new RelayCommand(StartFirmwareUpgradeButtonClicked);
            SelectedFirmwareFile = null;

            // Initialize the port id list
            InitializePortList();

            DefaultFirmwareFileNameList = new List<string>();
            ShowFirmwareVersionMatchedMessage = false;
            // The configuration must be loaded before InstrumentList is read below; if the
            // resource is missing, the exception leaves the constructor uncaught.
            LoadEmbeddedInstrumentConfigurationFile();
            InstrumentList = m_instrumentConfiguration.InstrumentList;

            // An empty CommunicationType logs and returns, which leaves m_instrumentCommunication
            // null and never starts the port scan.
            if (!String.IsNullOrEmpty(m_instrumentConfiguration.CommunicationType))
            {
                m_instrumentCommunication = GetInstrumentCommunicationType(m_instrumentConfiguration.CommunicationType);
            }
            else
            {
                Utility.LogError("Configuration File CommunicationType is empty");
                return;
            }

            // With no configured instruments there is nothing to match against, so the scan is
            // skipped.
            if (InstrumentList.Count < 1)
            {
                Utility.LogError("Configuration File InstrumentList is empty");
                return;
            }

            // The scan runs on a worker thread; its completion handler hides the busy indicator
            // and re-enables refresh.
            StartPopulatePortList();
        }

        /// <summary>
        /// The reference check means only assigning a new list raises a notification; adding to or
        /// clearing the current list does not.
        /// </summary>
        public List<PortProperty> PortList
        {
            get
            {
                return m_portPropertyList;
            }
            set
            {
                if (m_portPropertyList != value)
                {
                    m_portPropertyList = value;
                    RaisePropertyChanged("PortList");
                }
            }
        }

        /// <summary>
        /// Callers assign a fresh list instead of mutating this one, so the reference changes and
        /// the binding refreshes.
        /// </summary>
        public List<String> DefaultFirmwareFileNameList
        {
            get
            {
                return m_defaultFirmwareFileNameList;
            }
            set
            {
                if (m_defaultFirmwareFileNameList != value)
                {
                    m_defaultFirmwareFileNameList = value;
                    RaisePropertyChanged("DefaultFirmwareFileNameList");
                }
            }
        }

        /// <summary>
        /// The banner flag shows the version message, and ShowFirmwareVersionMatched and
        /// ShowFirmwareVersionNotMatched choose its variant; CheckDefaultFirmwareFile sets all
        /// three together.
        /// </summary>
        public Boolean ShowFirmwareVersionMatchedMessage
        {
            get
            {
                return m_showFirmwareVersionMatchedMessage;
            }
            set
            {
                if (m_showFirmwareVersionMatchedMessage != value)
                {
                    m_showFirmwareVersionMatchedMessage = value;
                    RaisePropertyChanged("ShowFirmwareVersionMatchedMessage");
                }
            }
        }

        public Boolean ShowFirmwareVersionMatched
        {
            get
            {
                return m_showFirmwareVersionMatched;
            }
            set
            {
                if (m_showFirmwareVersionMatched != value)
                {
                    m_showFirmwareVersionMatched = value;
                    RaisePropertyChanged("ShowFirmwareVersionMatched");
                }
            }
        }

        public Boolean ShowFirmwareVersionNotMatched
        {
            get
            {
                return m_showFirmwareVersionNotMatched;
            }
            set
            {
                if (m_showFirmwareVersionNotMatched != value)
                {
                    m_showFirmwareVersionNotMatched = value;
                    RaisePropertyChanged("ShowFirmwareVersionNotMatched");
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one raises a change on every assignment, even when the
        /// text is the same.
        /// </summary>
        public String FirmwareVersionMessage
        {
            get
            {
                return m_firmwareVersionMessage;
            }
            set
            {
                m_firmwareVersionMessage = value;
                RaisePropertyChanged("FirmwareVersionMessage");
            }
        }

        /// <summary>
        /// Only a real change runs the cascade. Going false clears SelectedPort and shows refresh.
        /// Going true locks port selection and hides refresh.
        /// </summary>
        public bool InstrumentConnected
        {
            get
            {
                return m_isInstrumentConnected;
            }
            set
            {
                if (m_isInstrumentConnected != value)
                {
                    m_isInstrumentConnected = value;
                    // Setting ShowConnectButton to true also enables port selection through that
                    // property's setter.
                    ShowConnectButton = !m_isInstrumentConnected;
                    if (!m_isInstrumentConnected)
                    {
                        // Clearing the port runs the SelectedPort setter, which also hides the
                        // message bar, so any message set before this point disappears.
                        SelectedPort = null;
                        ShowRefreshButton = true;
                    }
                    else
                    {
                        IsEnabledPortListSelection = false;
                        // Hiding refresh also disables it, because ShowRefreshButton copies its
                        // value into IsEnabledRefreshButton.
                        ShowRefreshButton = false;
                    }
                    RaisePropertyChanged("InstrumentConnected");
                }
            }
        }

        public bool IsEnabledPortListSelection
        {
            get
            {
                return m_isEnablePortListSelection;
            }
            set
            {
                if (m_isEnablePortListSelection != value)
                {
                    m_isEnablePortListSelection = value;
                    RaisePropertyChanged("IsEnabledPortListSelection");
                }
            }
        }

        public FirmwareInstrumentInfo FirmwareInstrumentInfo
        {
            get
            {
                return m_firmwareInstrumentInfo;
            }
            set
            {
                if (m_firmwareInstrumentInfo != value)
                {
                    m_firmwareInstrumentInfo = value;
                    RaisePropertyChanged("FirmwareInstrumentInfo");
                }
            }
        }

        /// <summary>
        /// Set true at the start of PopulatePortList and reset to false only by the port worker's
        /// completion handler.
        /// </summary>
        public bool IsShowBusyLoading
        {
            get
            {
                return m_isShowBusyLoading;
            }
            set
            {
                if (m_isShowBusyLoading != value)
                {
                    m_isShowBusyLoading = value;
                    RaisePropertyChanged("IsShowBusyLoading");
                }
            }
        }

        public String MessageBarMessage
        {
            get
            {
                return m_message;
            }
            set
            {
                if (m_message != value)
                {
                    m_message = value;
                    RaisePropertyChanged("MessageBarMessage");
                }
            }
        }

        public Boolean ShowMessageBar
        {
            get
            {
                return m_showMessageBar;
            }
            set
            {
                if (m_showMessageBar != value)
                {
                    m_showMessageBar = value;
                    RaisePropertyChanged("ShowMessageBar");
                }
            }
        }

        /// <summary>
        /// Only a change to true touches port selection; a change to false leaves
        /// IsEnabledPortListSelection as it was.
        /// </summary>
        public Boolean ShowConnectButton
        {
            get
            {
                return m_showConnectButton;
            }
            set
            {
                if (m_showConnectButton != value)
                {
                    m_showConnectButton = value;
                    if(m_showConnectButton)
                    {
                        IsEnabledPortListSelection = true;
                    }
                    RaisePropertyChanged("ShowConnectButton");
                }
            }
        }

        /// <summary>
        /// The enabled state follows visibility only when visibility changes;
        /// IsEnabledRefreshButton can still be toggled on its own, as PopulatePortList does while
        /// scanning.
        /// </summary>
        public Boolean ShowRefreshButton
        {
            get
            {
                return m_showRefreshButton;
            }
            set
            {
                if (m_showRefreshButton != value)
                {
                    m_showRefreshButton = value;
                    IsEnabledRefreshButton = value;
                    RaisePropertyChanged("ShowRefreshButton");
                }
            }
        }

        public bool IsEnabledRefreshButton
        {
            get
            {
                return m_isEnabledRefreshButton;
            }
            set
            {
                if (m_isEnabledRefreshButton != value)
                {
                    m_isEnabledRefreshButton = value;
                    RaisePropertyChanged("IsEnabledRefreshButton");
                }
            }
        }

        /// <summary>
        /// Any change, including to null, clears and hides the message bar. For example, when a
        /// scan finds one port it auto-selects it, and that wipes an earlier message.
        /// </summary>
        public PortProperty SelectedPort
        {
            get
            {
                return m_selectedPort;
            }
            set
            {
                if (m_selectedPort != value)
                {
                    m_selectedPort = value;
                    GetSelectedInstrument();
                    RaisePropertyChanged("SelectedPort");
                    MessageBarMessage = string.Empty;
                    ShowMessageBar = false;
                }
            }
        }

        /// <summary>
        /// Null means CheckDefaultFirmwareFile found no versioned file for the instrument, or has
        /// not run; the upgrade command refuses to start in that case.
        /// </summary>
        public String SelectedFirmwareFile
        {
            get
            {
                return m_selectedFirmwareFile;
            }
            set
            {
                if (m_selectedFirmwareFile != value)
                {
                    m_selectedFirmwareFile = value;
                    RaisePropertyChanged("SelectedFirmwareFile");
                }
            }
        }

        /// <summary>
        /// Connect, disconnect and refresh take no parameter; the two RelayCommands below pass
        /// their parameter on as the dialog owner.
        /// </summary>
        public ICommand ConnectCommand { get; set; }
        public ICommand DisconnectCommand { get; set; }
        public ICommand RefreshCommand { get; set; }

        public ICommand GetLatestFirmwareCommand { get; set; }
        public ICommand StartFirmwareUpgradeCommand { get; set; }
        public IInteractionRequest NotificationToClose { get; set; }
        public IInteractionRequest NotificationToProgress { get; set; }

        //User clicks on the Get Latest Firmware button
        private void GetLatestFirmwareButtonClicked(Object parameter)
        {
            // The file is left null for the download task; the instrument is looked up from the
            // current port at the time of the click.
            var selectedFirmware = new SelectedFirmware()
            {
                SelectedFirmwareFile = null,
                SelectedPort = SelectedPort,
                FirmwareInstrumentInfo = FirmwareInstrumentInfo,
                InstrumentCommunication = m_instrumentCommunication,
                InstrumentConfiguration = m_instrumentConfiguration,
                Instrument = GetSelectedInstrument()
            };
            // `parameter as Window` yields a null owner when the command parameter is not a
            // Window.
            DialogResult result = this.r_dialogFacade.ShowDialog(selectedFirmware, TaskEnum.FirmwareDownload, parameter as Window);
            if(result == DialogResult.Done)
            {
                // After a completed download, the local folder is scanned again so the new file
                // can be listed and selected.
                StartCheckDefaultFirmwareFile();
            }
        }

        //User clicks on the Start Firmware Upgrade button
        private void StartFirmwareUpgradeButtonClicked(Object parameter)
        {
            var selectedFirmware = new SelectedFirmware()
            {
                SelectedFirmwareFile = SelectedFirmwareFile,
                SelectedPort = SelectedPort,
                FirmwareInstrumentInfo = FirmwareInstrumentInfo,
                InstrumentCommunication = m_instrumentCommunication,
                InstrumentConfiguration = m_instrumentConfiguration,
                Instrument = GetSelectedInstrument()
            };

            // Without a selected file there is nothing to upload, so the same hint that the folder
            // check uses is shown and no dialog opens.
            if(selectedFirmware.SelectedFirmwareFile == null)
            {
                r_dialogFacade.ShowDialog("Firmware directory not exists. Please click \"Get Latest Firmware\" to get the latest firmware.", parameter as Window);
                return;
            }

            DialogResult result = this.r_dialogFacade.ShowDialog(selectedFirmware, TaskEnum.FirmwareUpgrade, parameter as Window);
            if (result == DialogResult.Done)
            {
                // Done and Abort both disconnect, which also rescans ports when the disconnect
                // succeeds, and clear the file so a fresh check is needed. Any other result keeps
                // the connection and the file.
                DisconnectButtonClicked();
                SelectedFirmwareFile = null;
            }
            else if (result == DialogResult.Abort)
            {
                DisconnectButtonClicked();
                SelectedFirmwareFile = null;
            }
        }

        private void ConnectButtonClicked()
        {
            // List of ports is empty
            if (PortList == null || (PortList != null && PortList.Count < 1))
            {
                // A null list and an empty list get the same message; the check must run before
                // the selection check so the user is told to refresh rather than to pick a port.
                MessageBarMessage = "No instrument detected. Please select refresh to search for instrument.";
                ShowMessageBar = true;
                return;
            }
           
            // Selected port is null
            if (m_selectedPort == null)
            {
                MessageBarMessage = "Please select an instrument to connect.";
                ShowMessageBar = true;
                return;
            }

            MessageBarMessage = string.Empty;
            ShowMessageBar = false;
            // On success the events are attached and the connect-mode command is written in
            // SubscribeToEvents; the reply arrives later through CommunicationDataReceivedEvent.
            var isConnected = m_instrumentCommunication.Connect(m_selectedPort);
            if (isConnected)
            {
                InstrumentConnected = true;
                SubscribeToEvents(true);
            }
            else
            {
                MessageBarMessage = "Failed to connect. Please try again.";
                ShowMessageBar = true; 
                // If InstrumentConnected is already false, its setter does nothing and the failure
                // message stays. If it was true, clearing SelectedPort in the cascade would hide
                // the message.
                InstrumentConnected = false;
            }
        }

        /// <summary>
        /// Reached from the button, from device removal and from upgrade results. A successful
        /// disconnect always ends with a new port scan.
        /// </summary>
        private void DisconnectButtonClicked()
        {
            var isDisconnect = m_instrumentCommunication.Disconnect();
            if(isDisconnect)
            {
                // Setting this to false clears SelectedPort through the cascade, so the message
                // bar is hidden and the port must be picked again after the rescan.
                InstrumentConnected = false;
                SubscribeToEvents(false);
                IsEnabledPortListSelection = true;
                StartPopulatePortList();
            }
            else
            {
                // On failure the connected state and the locked selection are kept, and the event
                // handlers stay attached.
                InstrumentConnected = true;
                IsEnabledPortListSelection = false;
            }
        }

        // Refresh button clicked
        private void RefreshButtonClicked()
        {
            // Hides any message left from the previous action before the rescan.
            if(ShowMessageBar)
            {
                ShowMessageBar = false;
            }           

            if (InstrumentConnected)
            {
                DisconnectButtonClicked();
                // A failed disconnect keeps the open connection, so it is not replaced.
                if (InstrumentConnected)
                {
                    return;
                }
            }

            if(DefaultFirmwareFileNameList.Count > 0)
            {
                // A new list, so the binding is notified.
                DefaultFirmwareFileNameList = new List<string>();
            }
            // A new communication object replaces the old one, so the scan uses a fresh instance;
            // a non-serial type makes it null here as well.
            m_instrumentCommunication = GetInstrumentCommunicationType(m_instrumentConfiguration.CommunicationType);
            // This also hides the message bar and clears the port the disconnect did not reach.
            SelectedPort = null;
            StartPopulatePortList();
        }

        /// <summary>
        /// Handlers are attached before the write so the instrument's reply to the connect-mode
        /// command reaches CommunicationDataReceivedEvent.
        /// </summary>
        private void SubscribeToEvents(bool subscribe)
        {
            try
            {
                if (subscribe)
                {
                    // Attach the event to communication read event
                    m_instrumentCommunication.DataReceivedEvent += CommunicationDataReceivedEvent;
                    m_instrumentCommunication.DeviceRemovedEvent += InstrumentDisconnectedEvent;
                    // Writes the selected instrument's whole connect-mode byte array, from offset
                    // 0 for its full length.
                    bool isWritten = m_instrumentCommunication.Write(
                        GetSelectedInstrument().GetConnectModeInByteArray, 0,
                        GetSelectedInstrument().GetConnectModeInByteArray.Length);
                    // A failed write is only reported; InstrumentConnected stays true and the
                    // handlers stay attached.
                    if (!isWritten)
                    {
                        MessageBarMessage = "Serial write failed";
                        ShowMessageBar = true;
                        Utility.LogError("Serial write failed", GetSelectedInstrument().Name);
                    }
                }
                else
                {
                    // Release the event to communication read event
                    m_instrumentCommunication.DataReceivedEvent -= CommunicationDataReceivedEvent;
                    // Each connect adds the handlers once and each successful disconnect removes
                    // them, so repeated connects do not stack duplicate handlers.
                    m_instrumentCommunication.DeviceRemovedEvent -= InstrumentDisconnectedEvent;
                }
            }
            catch (Exception ex)
            {
                // Any exception during attach, write or detach is shown and logged, and the
                // connection state is left as it was.
                MessageBarMessage = ex.Message;
                ShowMessageBar = true;
                Utility.LogError(ex.Message, GetSelectedInstrument().Name);
            }
        }

        protected void CommunicationDataReceivedEvent(object sender, EventArgs e)
        {
            // Takes the converted bytes and the SerialText entry at index Lines, then asks the
            // instrument-specific interpreter whether they form a connect-mode reply.
            var communicationInfo = (Events.CommunicationInfoEventArgs)e;
            var serialData = communicationInfo.ConvertByte;
            var serialText = communicationInfo.SerialText[communicationInfo.Lines];
            // The interpreter is chosen again on each received event from the currently selected
            // instrument.
            var instrumentInfoInterpretation = GetInstrumentInfoInterpretation();
            if (instrumentInfoInterpretation.ValidConnectModeInfo(serialText, serialData))
            {
                FirmwareInstrumentInfo = instrumentInfoInterpretation.ConnectModeInfo(serialText, serialData);
                // Only a reply that carries a firmware version starts the file and cloud check,
                // because that check parses FirmwareInstrumentInfo.FirmwareVersion.
                if (FirmwareInstrumentInfo != null && FirmwareInstrumentInfo.FirmwareVersion != null)
                {
                    StartCheckDefaultFirmwareFile();
                }
            }
        }

        // Instrument disconnected
        protected void InstrumentDisconnectedEvent(object sender, EventArgs e)
        {
            // Device removal takes the same path as a user disconnect, including the rescan when
            // the disconnect succeeds.
            DisconnectButtonClicked();
        }

        // Gets the instrument communication type
        private ICommunication GetInstrumentCommunicationType(string instrumentCommunicationType)
        {
            ICommunication instrumentCommunication = null;
            // Only the serial constant maps to an implementation; any other value returns null.
            if (instrumentCommunicationType == CommunicationType.SERIAL_COMMUNICATION)
            {
                instrumentCommunication = new SerialCommunication();
            }
            return instrumentCommunication;
        }

        // Gets the instrument info interpretation
        private IInstrumentInfoInterpretation GetInstrumentInfoInterpretation()
        {
            IInstrumentInfoInterpretation instrumentInfoInterpretation = null;

            // Either the Name or the AlternateName string selects an interpreter, so a
            // configuration entry can match on either one. An instrument that matches neither gets
            // null.
            if (GetSelectedInstrument().Name == "GasCleanSensor" || GetSelectedInstrument().AlternateName == "Veridian")
            {
                instrumentInfoInterpretation = new GasCleanSensorInfo();
            }
            else if (GetSelectedInstrument().Name == "CrossLabCS" || GetSelectedInstrument().AlternateName == "Aeolus")
            {
                instrumentInfoInterpretation = new CrossLabCSInfo();
            }
                        
            return instrumentInfoInterpretation;
        }

        private void LoadEmbeddedInstrumentConfigurationFile()
        {
            // The resource name must match the embedded file's full manifest name exactly; a
            // missing resource throws instead of returning an empty configuration.
            using (var stream = GetType().Assembly.GetManifestResourceStream("DesktopApplication.FirmwareUpgrade.InstrumentConfiguration.xml"))
            {
                if (stream == null) throw new NullReferenceException();
                var serializer = new XmlSerializer(typeof(InstrumentConfiguration));
                using (TextReader reader = new StreamReader(stream))
                {
                    m_instrumentConfiguration = (InstrumentConfiguration)serializer.Deserialize(reader);
                    reader.Close();
                }
            }
        }

        // Gets the selected instrument
        private Instrument GetSelectedInstrument()
        {
            if (SelectedPort == null)
            {
                return null;
            }

            // Returns the first configured instrument whose Pid occurs as a substring of the
            // port's PnpDeviceId. For example, a Pid of "1234" matches any device id containing
            // "1234", and the list order breaks ties.
            return InstrumentList.FirstOrDefault(i => m_selectedPort.PnpDeviceId.Contains(i.Pid));
        }

        private void StartCheckDefaultFirmwareFile()
        {
            try
            {
                if (m_checkDefaultFirmwareFileWorker == null)
                {
                    m_checkDefaultFirmwareFileWorker = new BackgroundWorker();
                    m_checkDefaultFirmwareFileWorker.DoWork +=
                        new DoWorkEventHandler(CheckDefaultFirmwareFile_DoWork);
                    m_checkDefaultFirmwareFileWorker.WorkerReportsProgress = true;
                    m_checkDefaultFirmwareFileWorker.WorkerSupportsCancellation = true;
                }

                // If a check is already running, this request is dropped, so a download that
                // finishes mid-check does not trigger a second pass.
                if (!m_checkDefaultFirmwareFileWorker.IsBusy)
                {
                    m_checkDefaultFirmwareFileWorker.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex.Message, GetSelectedInstrument().Name);
                MessageBarMessage = ex.Message;
                ShowMessageBar = true;
            }
        }

        /// <summary>
        /// Runs on a worker thread. No RunWorkerCompleted handler is attached to this worker, so
        /// errors are handled only by this catch and the one in CheckDefaultFirmwareFile.
        /// </summary>
        private void CheckDefaultFirmwareFile_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (m_checkDefaultFirmwareFileWorker == null) return;
                if (m_checkDefaultFirmwareFileWorker.CancellationPending)
                {
                    e.Cancel = true;
                    Utility.LogInfo("The check default firmware file worker has requested canceled.");
                    return;
                }
                // Perform default firmware file check
                CheckDefaultFirmwareFile();
            }
            catch (Exception ex)
            {
                Utility.LogError(ex.Message);
                MessageBarMessage = ex.Message;
                ShowMessageBar = true;
            }
        }

        // Check default firmware file
        private void CheckDefaultFirmwareFile()
        {
            // Hidden first, so an outdated message is not shown if the check fails partway; an
            // earlier instrument's file is not kept either.
            ShowFirmwareVersionMatchedMessage = false;
            SelectedFirmwareFile = null;
           
            try
            {
                // The folder is CommonApplicationData joined with the AppDataPath and
                // DefaultEncryptedFirmwarePath settings, in that order.
                string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string appDataPath = Utility.GetAppSettingSection("AppDataPath");

                string defaultEncryptedFirmwarePath = Utility.GetAppSettingSection("DefaultEncryptedFirmwarePath");

                string defaultEncryptedFirmwareFullPath = Path.Combine(commonAppDataPath, appDataPath, defaultEncryptedFirmwarePath);

                Version maxVersionNum = new Version();

                if (!String.IsNullOrEmpty(defaultEncryptedFirmwareFullPath) &&
                    Directory.Exists(defaultEncryptedFirmwareFullPath))
                {
                    // Directory.GetFiles with no pattern lists only files directly inside the
                    // folder, not files in subfolders.
                    string[] files = Directory.GetFiles(defaultEncryptedFirmwareFullPath);
                    var defaultFirmwareFileNameList = new List<string>();
                    foreach (var file in files)
                    {
                        string firmwareFileName = Path.GetFileName(file);
                        string extensionName = Path.GetExtension(file);

                        // Names are expected as Name_Model_Version.fwf; for example,
                        // "X_M1_1.2.3.fwf" splits on '_' into "X", "M1" and "1.2.3.fwf". The first
                        // part must equal the selected instrument's Name or AlternateName.
                        if (!firmwareFileName.Split('_')[0].Equals(GetSelectedInstrument().Name) &&
                            !firmwareFileName.Split('_')[0].Equals(GetSelectedInstrument().AlternateName))
                        {
                            continue;
                        }

                        // The second part must equal the Model, and the extension must be exactly
                        // ".fwf"; the string comparison is case-sensitive, so ".FWF" does not
                        // pass.
                        if (firmwareFileName.Split('_')[1].Equals(GetSelectedInstrument().Model) &&
                            extensionName.Equals(".fwf"))
                        {
                            // Every name that passes is listed, whether or not its version part
                            // parses.
                            defaultFirmwareFileNameList.Add(firmwareFileName);

                            // Extract the firmware version from the file name and compare it with the
                            // highest version 
                            string[] firmwareFileNameParts = Path.GetFileNameWithoutExtension(file).Split('_');
                            // A Name_Model file has no version part and is listed but not selected.
                            if (firmwareFileNameParts.Length > 2)
                            {
                                // Taken from the name without its extension, so "X_M1_1.2.3.fwf"
                                // gives "1.2.3". Version.TryParse needs two to four parts, so a
                                // lone "3" is skipped.
                                string firmwareVersion = firmwareFileNameParts[2];
                                Version fileVersionNum;
                                // Versions are compared part by part, so "1.3.1" ranks higher than
                                // "1.2.10". A part that is not numeric makes the file be skipped.
                                if (Version.TryParse(firmwareVersion, out fileVersionNum))
                                {
                                    // When two versions are equal, the one listed first stays
                                    // selected. maxVersionNum starts at 0.0, so a version of 0.0 is
                                    // never selected.
                                    if (fileVersionNum > maxVersionNum)
                                    {
                                        maxVersionNum = fileVersionNum;
                                        // Selected the latest firmware
                                        SelectedFirmwareFile = firmwareFileName;
                                    }
                                }
                            }
                        }
                    }

                    // Check Firmware Version
                    var firmwareDownloadInfo = FirmwareVersionCloudCheck.GetLatestCloudFirmwareInfo(GetSelectedInstrument());                    
                    Version connectDeviceVersionNum;
                    Version cloudVersionNum;

                    // Extract the cloud firmware version and compare it with the
                    // firmware installed on the instrument.
                    if (Version.TryParse(FirmwareInstrumentInfo.FirmwareVersion, out connectDeviceVersionNum))
                    {
                        if (firmwareDownloadInfo != null)
                        {
                            // If the cloud version does not parse, the banner stays hidden from
                            // the reset at the top, and the two variant flags keep their previous
                            // values.
                            if (Version.TryParse(firmwareDownloadInfo.FirmwareVer, out cloudVersionNum))
                            {
                                // An equal or higher device version counts as up to date.
                                if (connectDeviceVersionNum >= cloudVersionNum)
                                {
                                    ShowFirmwareVersionMatchedMessage = true;
                                    ShowFirmwareVersionMatched = true;
                                    ShowFirmwareVersionNotMatched = false;
                                    FirmwareVersionMessage = "Your device firmware is up to date.";
                                }
                                else
                                {
                                    ShowFirmwareVersionMatchedMessage = true;
                                    ShowFirmwareVersionMatched = false;
                                    ShowFirmwareVersionNotMatched = true;
                                    FirmwareVersionMessage = String.Format("New firmware ({0}) available.", firmwareDownloadInfo.FirmwareVer);
                                }
                            }
                        }
                        else
                        {
                            // With no cloud entry, all three flags and the text are cleared, so no
                            // version banner is shown.
                            ShowFirmwareVersionMatchedMessage = false;
                            ShowFirmwareVersionMatched = false;
                            ShowFirmwareVersionNotMatched = false;
                            FirmwareVersionMessage = String.Empty;
                        }
                    }
                    else
                    {
                        // An unparsable device version hides only the banner flag; the variant
                        // flags and the text are left unchanged.
                        ShowFirmwareVersionMatchedMessage = false;
                    }

                    // The list is replaced even when it is empty, and a successful pass hides any
                    // earlier error.
                    DefaultFirmwareFileNameList = defaultFirmwareFileNameList;
                    ShowMessageBar = false;
                }
                else
                {
                    Utility.LogError(String.Format("{0} not exists.", defaultEncryptedFirmwareFullPath), GetSelectedInstrument().Name);
                    // Thrown to this method's own catch, so a missing folder is shown in the
                    // message bar like any other error. The file list keeps its previous contents,
                    // and no file is selected.
                    throw new Exception("Firmware directory not exists. Please click \"Get Latest Firmware\" to get the latest firmware.");
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex.Message, GetSelectedInstrument().Name);
                MessageBarMessage = ex.Message;
                ShowMessageBar = true;
            }           

        }

        private void StartPopulatePortList()
        {
            try
            {
                if (m_populatePortListWorker == null)
                {
                    m_populatePortListWorker = new BackgroundWorker();
                    m_populatePortListWorker.DoWork +=
                        new DoWorkEventHandler(PopulatePortList_DoWork);
                    // Only the port worker has a completion handler, and it restores the buttons
                    // even when PopulatePortList reported an error.
                    m_populatePortListWorker.RunWorkerCompleted +=
                        new RunWorkerCompletedEventHandler(PopulatePortList_RunWorkerCompleted);
                    m_populatePortListWorker.WorkerReportsProgress = true;
                    m_populatePortListWorker.WorkerSupportsCancellation = true;
                }

                // A scan requested while another is running is dropped; the running scan's result
                // stands.
                if (!m_populatePortListWorker.IsBusy)
                {
                    m_populatePortListWorker.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex.Message);
                MessageBarMessage = ex.Message;
                ShowMessageBar = true;
            }
        }

        // Populate port list
        private void PopulatePortList_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (m_populatePortListWorker == null) return;
                if (m_populatePortListWorker.CancellationPending)
                {
                    e.Cancel = true;
                    Utility.LogInfo("The populate port list worker has requested canceled.");
                    return;
                }
                // Perform populate port list
                PopulatePortList();
            }
            catch (Exception ex)
            {
                Utility.LogError(ex.Message);
                MessageBarMessage = ex.Message;
                ShowMessageBar = true;
            }
        }

        // Populate port list worker run completed
        private void PopulatePortList_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // ShowRefreshButton may already be true, in which case its setter does not re-enable
            // the button; the explicit enable below undoes the disable that PopulatePortList
            // applied.
            ShowRefreshButton = true;
            IsShowBusyLoading = false;
            IsEnabledRefreshButton = true;
        }

        // Populate port list
        private void PopulatePortList()
        {
            // Results are gathered here and assigned in one step, so the binding sees a single
            // change once the scan ends.
            var newPortList = new List<PortProperty>();
            
            try
            {
                IsShowBusyLoading = true;
                IsEnabledPortListSelection = false;
                IsEnabledRefreshButton = false;
                // Empties the visible list while the scan runs.
                InitializePortList();

                foreach (var instrument in InstrumentList)
                {
                    var portPropertyObject = new PortProperty() { InstrumentName = instrument.Name };
                    // Instruments whose Pid is not available are skipped; for the rest,
                    // ListPortPid receives a template carrying the instrument name and returns the
                    // matching ports.
                    if (m_instrumentCommunication.CheckPidAvailability(instrument.Pid))
                    {
                        foreach (var port in m_instrumentCommunication.ListPortPid(portPropertyObject, instrument.Pid))
                        {
                            newPortList.Add(port);
                        }
                    }
                }

                PortList = newPortList;
                // The connect button and port selection come back only when ports were found and
                // no instrument is connected.
                if (PortList != null && PortList.Count > 0 && !InstrumentConnected)
                {
                    // If instrument available ,then show the Connect button
                    ShowConnectButton = true;
                    IsEnabledPortListSelection = true;
                    if (PortList.Count == 1)
                    {
                        // Exactly one port is selected automatically; with several, the user must
                        // choose one.
                        SelectedPort = PortList[0];
                    }
                }
                else
                {
                    // With no ports found, selection stays disabled from the start of the scan,
                    // and only refresh is offered.
                    ShowConnectButton = false;
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex.Message);
                MessageBarMessage = ex.Message;
                ShowMessageBar = true;
                ShowConnectButton = false;
            }
        }

        // Initialize the port list
        private void InitializePortList()
        {
            // Clear empties the old list instance, which a binding may still hold, before a new
            // empty list replaces it and raises the change.
            if(PortList != null)
            {
                PortList.Clear();
                PortList = null;
            }

            PortList = new List<PortProperty>();
        }

        /// <summary>
        /// Determines whether the target firmware version is newer than the instrument firmware version.
        /// </summary>
        /// <param name="instrumentFirmwareVersion">The instrument firmware version.</param>
        /// <param name="targetFirmwareVersion">The firmware version to be upgraded to.</param>
        /// <returns>
        ///   <c>true</c> if the target firmware version is newer; otherwise, <c>false</c>.
        /// </returns>
        private bool IsTargetFirmwareVersionNewer(string instrumentFirmwareVersion, string targetFirmwareVersion)
        {
            string[] instrumentFirmwareVersionArray = instrumentFirmwareVersion.Split('.');
            string[] targetFirmwareVersionArray = targetFirmwareVersion.Split('.');

            // Check from left to right, as soon as one of the characters is different, immediately return
            if (Convert.ToUInt32(targetFirmwareVersionArray[0]) > Convert.ToUInt32(instrumentFirmwareVersionArray[0]))
            {
                return true;
            }
            if (Convert.ToUInt32(targetFirmwareVersionArray[1]) > Convert.ToUInt32(instrumentFirmwareVersionArray[1]))
            {
                return true;
            }
            if (Convert.ToUInt32(targetFirmwareVersionArray[2]) > Convert.ToUInt32(instrumentFirmwareVersionArray[2]))
            {
                return true;
            }
            if (Convert.ToUInt32(targetFirmwareVersionArray[3]) > Convert.ToUInt32(instrumentFirmwareVersionArray[3]))
            {
                return true;
            }

            return false;
        }
    }

}

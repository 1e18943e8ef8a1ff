/*
 * Runs one firmware-upgrade dialog from start to finish. The message-only constructor just shows
 * text with a Done button. The importing constructor takes a SelectedFirmware, warns from the file
 * name if the package is not newer than the device, and offers Start. OnStartClicked finds and
 * unpacks the encrypted package, checks its FirmwareInfo.xml against the connected instrument,
 * then hands the bin file to a FirmwareUpgradeProcess whose state events rewrite State. ShowButton
 * is the one place that decides which buttons and the busy indicator are visible, and the commands
 * close the window with the result that the caller reads back.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using DesktopApplication.Common;
using DesktopApplication.Common.Control;
using DesktopApplication.FirmwareUpgrade.Dialog.DialogService;
using DesktopApplication.FirmwareUpgrade.Enums;
using DesktopApplication.FirmwareUpgrade.Model;
using DesktopApplication.PgpEncrypt;

namespace DesktopApplication.FirmwareUpgrade.Dialog.DialogAbortOrDone
{
    /// <summary>
    /// NonShared makes MEF build a fresh instance for each import, so State, button flags and the
    /// process field never carry over from one upgrade to the next.
    /// </summary>
    [Export(typeof (FirmwareUpgradeDialogViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FirmwareUpgradeDialogViewModel : DialogViewModelBase
    {
        #region Attributes
        /// <summary>
        /// Stays null until OnStartClicked passes every file and model check, which is why
        /// OnAbortClicked tests it before setting IsAborted.
        /// </summary>
        private FirmwareUpgradeProcess m_firmwareUpgradeProcess;

        /// <summary>
        /// ShowButton sets these three flags so that at most one of Abort, Done and Start is true
        /// at a time.
        /// </summary>
        private bool m_isShowAbortButton;
        private bool m_isShowDoneButton;
        private bool m_isShowStartButton;

        private string m_state;
        private string m_reminderMessage;
        /// <summary>
        /// The Abort and Start layouts set this to false, but the Done layout leaves it unchanged,
        /// so a reminder raised just before Done stays on screen.
        /// </summary>
        private bool m_hasReminderMessage;
        private bool m_isShowBusyLoading;
        /// <summary>
        /// Null when the constructor argument is not a SelectedFirmware; the message-only
        /// constructor never sets it.
        /// </summary>
        private SelectedFirmware m_selectedFirmware;
        #endregion

        #region Constructors

        /// <summary>
        /// Only DoneCommand is created here, so Abort, Start and Cancel stay null and the view can
        /// offer nothing but closing with Done.
        /// </summary>
        public FirmwareUpgradeDialogViewModel(string message) : base(message)
        {
            State = message;
            ShowButton(DialogResult.Done);
            DoneCommand = new RelayCommand(OnDoneClicked);
            FirmwareUpgradeDialogVisibility = Visibility.Visible;
        }

        /// <summary>
        /// The argument is cast to SelectedFirmware below; everything after construction reads the
        /// instrument, port, communication and configuration from that one object.
        /// </summary>
        [ImportingConstructor]
        public FirmwareUpgradeDialogViewModel(object obj) : base(obj)
        {
            // Default prompt. It is set before FirmwareVersionCheck runs so that a downgrade or
            // same-version warning from the check replaces it.
            State = "Click start to begin the firmware upgrade process.";
            ShowButton(DialogResult.Start);
            AbortCommand = new RelayCommand(OnAbortClicked);
            DoneCommand = new RelayCommand(OnDoneClicked);
            StartCommand = new DelegateCommand(OnStartClicked);
            CancelCommand = new RelayCommand(OnCancelClicked);
            // Must be assigned before FirmwareVersionCheck, which reads the selected file name and
            // the device version from it.
            m_selectedFirmware = obj as SelectedFirmware;
            FirmwareVersionCheck();
            FirmwareUpgradeDialogVisibility = Visibility.Visible;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Status line shown to the user, rewritten at every validation step and by every upgrade
        /// state event. The setter raises PropertyChanged only when the text actually changes.
        /// </summary>
        public string State
        {
            get { return (m_state); }
            set
            {
                if (m_state != value)
                {
                    m_state = value;
                    RaisePropertyChanged("State");
                }
            }
        }

        // Get the reminder message from ViewModel.
        public string ReminderMessage
        {
            get { return (m_reminderMessage); }
            set
            {
                if (m_reminderMessage != value)
                {
                    m_reminderMessage = value;
                    RaisePropertyChanged("ReminderMessage");
                }
            }
        }

        // Get the hints visibility from ViewModel.
        public bool HasReminderMessage
        {
            get { return (m_hasReminderMessage); }
            set
            {
                if (m_hasReminderMessage != value)
                {
                    m_hasReminderMessage = value;
                    RaisePropertyChanged("HasReminderMessage");
                }
            }
        }

        /// <summary>
        /// True only in the Abort layout, that is, while files are checked and the upgrade runs.
        /// </summary>
        public bool IsShowBusyLoading
        {
            get { return (m_isShowBusyLoading); }
            set
            {
                if (m_isShowBusyLoading != value)
                {
                    m_isShowBusyLoading = value;
                    RaisePropertyChanged("IsShowBusyLoading");
                }
            }
        }

        public bool IsShowAbortButton
        {
            get { return (m_isShowAbortButton); }
            set
            {
                if (m_isShowAbortButton != value)
                {
                    m_isShowAbortButton = value;
                    RaisePropertyChanged("IsShowAbortButton");
                }
            }
        }

        public bool IsShowDoneButton
        {
            get { return (m_isShowDoneButton); }
            set
            {
                if (m_isShowDoneButton != value)
                {
                    m_isShowDoneButton = value;
                    RaisePropertyChanged("IsShowDoneButton");
                }
            }
        }

        public bool IsShowStartButton
        {
            get { return (m_isShowStartButton); }
            set
            {
                if (m_isShowStartButton != value)
                {
                    m_isShowStartButton = value;
                    RaisePropertyChanged("IsShowStartButton");
                }
            }
        }

        /// <summary>
        /// Assigned only by the importing constructor; null on a message-only dialog.
        /// </summary>
        public ICommand AbortCommand
        {
            get;
            set;
        }

        public ICommand DoneCommand
        {
            get;
            set;
        }

        public ICommand StartCommand
        {
            get;
            set;
        }

        public ICommand CancelCommand
        {
            get;
            set;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Does not stop the upgrade directly. It sets IsAborted on the running process, if one
        /// exists, and closes the dialog with Abort. A command parameter that is not a Window is
        /// passed on as null.
        /// </summary>
        private void OnAbortClicked(object parameter)
        {
            if (m_firmwareUpgradeProcess != null)
            {
                m_firmwareUpgradeProcess.IsAborted = true;
            }
            CloseDialogWithResult(parameter as Window, DialogResult.Abort);
        }

        private void OnDoneClicked(object parameter)
        {
            CloseDialogWithResult(parameter as Window, DialogResult.Done);
        }

        private void OnCancelClicked(object parameter)
        {
            CloseDialogWithResult(parameter as Window, DialogResult.Cancel);
        }

        /// <summary>
        /// Switches to the Abort layout first, then validates in order: the package exists, it
        /// unpacks, its instrument and model match the device, and its bin file exists. Each failed
        /// check writes a message, shows Done and returns, so no upgrade process is created. Any
        /// exception from these steps or from starting the upgrade also ends in Done, with the
        /// exception text shown and logged.
        /// </summary>
        private void OnStartClicked()
        {
            try
            {
                // Shown before any slow work such as unpacking, so the user can abort during the
                // checks as well.
                ShowButton(DialogResult.Abort);

                //Check the firmware file parameters
                State = "Checking firmware files.";
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string appDataPath = Utility.GetAppSettingSection("AppDataPath");
                string firmwareFilesPath = Utility.GetAppSettingSection("DefaultEncryptedFirmwarePath");
                // The folder is common application data plus two app-setting segments; with
                // settings "A" and "B" it is <CommonApplicationData>\A\B. Path.Combine drops the
                // earlier parts if a later setting is a rooted path.
                string defaultFirmwarePath = Path.Combine(commonAppData, appDataPath, firmwareFilesPath);
                // SelectedFirmwareFile is appended as a name relative to that folder.
                string selectedFirmwarePath = Path.Combine(defaultFirmwarePath, m_selectedFirmware.SelectedFirmwareFile);

                if ( string.IsNullOrEmpty(selectedFirmwarePath) || !File.Exists(selectedFirmwarePath) )
                {
                    State = "Encrypted firmware file path not found.";
                    ShowButton(DialogResult.Done);
                    return;
                }

                //Unpack the firmware and its bin file
                State = "Unpacking firmware files.";
                // The returned path is treated as a folder that holds both FirmwareInfo.xml and
                // the bin file named inside it.
                string selectedFirmwareTempPath = PgpEncryptor.UnpackFirmware(selectedFirmwarePath);

                string firmwareInfoPath = Path.Combine(selectedFirmwareTempPath, "FirmwareInfo.xml");
                MiniLobsterFirmwareInfo encodedFirmwareInfo = Utility.XMLLoad<MiniLobsterFirmwareInfo>(firmwareInfoPath);

                // The package instrument is compared with the selected port's InstrumentName,
                // while the model below is compared with Instrument.Model, so the two checks use
                // different sources.
                if ( encodedFirmwareInfo.Instrument != m_selectedFirmware.SelectedPort.InstrumentName )
                {
                    State = "Invalid firmware file.";
                    ShowButton(DialogResult.Done);
                    return;
                }

                if ( encodedFirmwareInfo.Model != m_selectedFirmware.Instrument.Model )
                {
                    State = "Invalid model.";
                    ShowButton(DialogResult.Done);
                    return;
                }

                // The bin file name comes from the unpacked info, relative to the same temporary
                // folder.
                string firmwareBinPath = Path.Combine(selectedFirmwareTempPath, encodedFirmwareInfo.FirmwareFilename);

                if ( !File.Exists(firmwareBinPath) )
                {
                    State = "Firmware bin file path not found.";
                    ShowButton(DialogResult.Done);
                    return;
                }

                //Perform firmware upgrade
                State = "Start performing firmware upgrade.";
                // Records the move from the device's current version to the package version, under
                // the instrument's name.
                Utility.LogInfo(
                    string.Format("Start performing firmware upgrade from {0} to {1}.",
                    m_selectedFirmware.FirmwareInstrumentInfo.FirmwareVersion,
                    encodedFirmwareInfo.FirmwareVer), m_selectedFirmware.Instrument.Name);
                // A new process is built for each Start, using the communication, configuration
                // and instrument carried by the selected firmware.
                m_firmwareUpgradeProcess = new FirmwareUpgradeProcess(m_selectedFirmware.InstrumentCommunication, m_selectedFirmware.InstrumentConfiguration, m_selectedFirmware.Instrument );
                // Subscribing before StartFwUpgrade means any state raised from inside that call
                // still reaches the handler.
                m_firmwareUpgradeProcess.FwUpgradeStateEvent += Process_FWUpgradeStateEvent;
                m_firmwareUpgradeProcess.StartFwUpgrade(firmwareBinPath);

            }
            catch ( Exception exception )
            {
                State = exception.Message;
                Utility.LogError(exception.Message, m_selectedFirmware.Instrument.Name);
                ShowButton(DialogResult.Done);
            }
        }

        /// <summary>
        /// Reads a version from the selected file name and only changes the State prompt; it never
        /// blocks Start. A file counts only if its name contains the instrument's Name or
        /// AlternateName (case-sensitive substring), has exactly the extension ".fwf", has at least
        /// three underscore-separated parts, and both versions parse. Otherwise the default prompt
        /// stays.
        /// </summary>
        private void FirmwareVersionCheck()
        {
            try
            {
                //Check the firmware version
                if ( m_selectedFirmware.SelectedFirmwareFile.Contains(m_selectedFirmware.Instrument.Name) || 
                     m_selectedFirmware.SelectedFirmwareFile.Contains(m_selectedFirmware.Instrument.AlternateName) )
                {
                    // string.Equals is ordinal here, so ".FWF" does not match and the check is
                    // skipped.
                    if ( Path.GetExtension(m_selectedFirmware.SelectedFirmwareFile).Equals(".fwf") )
                    {
                        string[] splitPhrases = Path.GetFileNameWithoutExtension(m_selectedFirmware.SelectedFirmwareFile).Split('_');

                        // The third part is taken as the version: "X_Y_1.2.3.fwf" splits into X, Y
                        // and 1.2.3, while "X_1.2.fwf" has only two parts and returns with no
                        // warning.
                        if ( splitPhrases.Length <= 2 )
                        {
                            return;
                        }

                        string firmwareFileVersion = splitPhrases[2];
                        Version deviceFirmwareVersionNum, firmwareFileVersionNum;

                        // Versions are compared part by part, so "1.10.0" counts as higher than
                        // "1.9.9" and "2.0" as higher than "1.12".
                        if ( Version.TryParse(m_selectedFirmware.FirmwareInstrumentInfo.FirmwareVersion, out deviceFirmwareVersionNum) && 
                             Version.TryParse(firmwareFileVersion, out firmwareFileVersionNum) )
                        {
                            // Missing parts count as lower than zero: device "1.2" against file
                            // "1.2.0" is not equal but lower, so neither warning appears. A newer
                            // file leaves the prompt unchanged.
                            if ( deviceFirmwareVersionNum > firmwareFileVersionNum )
                            {
                                State = "The firmware selected is older than your device firmware.\nAre you sure you want to " +
                                        "perform firmware downgrade?";
                            }
                            else if ( deviceFirmwareVersionNum == firmwareFileVersionNum )
                            {
                                State = "The firmware selected is the same as your device firmware.\nAre you sure you want to" +
                                        " perform firmware upgrade?";
                            }
                        }
                    }
                }
            }
            catch ( Exception exception )
            {
                // Any exception here replaces the prompt and shows Done, so Start is no longer
                // offered.
                State = exception.Message;
                Utility.LogError(exception.Message, m_selectedFirmware.Instrument.Name);
                ShowButton(DialogResult.Done);
            }
        }

        /// <summary>
        /// Turns each process state into status text. Only Complete, QuitUpgradeMode, Error and
        /// Disconnected switch to the Done layout. Abort, Timeout and Filenotfound only update the
        /// text and log, leaving the current buttons in place. Unlisted states change nothing.
        /// </summary>
        private void Process_FWUpgradeStateEvent(object sender, FirmwareUpgradeStates state)
        {
            switch (state)
            {
                case FirmwareUpgradeStates.MlFwStateInitial:
                    State = "Initializing firmware upgrade.";
                    break;
                case FirmwareUpgradeStates.MlFwStateStartDownload:
                    State = "Upgrading firmware file.";
                    break;
                case FirmwareUpgradeStates.MlFwStateDataDownload:
                    State = "Upgrading firmware data.";
                    break;
                case FirmwareUpgradeStates.MlFwStateLastData:
                    State = "Upgrading last firmware data.";
                    break;
                case FirmwareUpgradeStates.MlFwStateRemainingData:
                    State = "Upgrading remaining firmware data.";
                    break;
                case FirmwareUpgradeStates.MlFwStateEndDownload:
                    State = "Firmware upgrade end.";
                    break;
                case FirmwareUpgradeStates.MlFwStateReboot:
                    State = "Rebooting the device.";
                    break;
                case FirmwareUpgradeStates.MlFwStateComplete:
                    State = "Firmware upgrade completed.";
                    Utility.LogInfo("Firmware upgrade completed.", m_selectedFirmware.Instrument.Name);

                    // Exact name match; for this instrument a reboot reminder is added. It
                    // survives because the Done layout below does not clear the reminder.
                    if ( m_selectedFirmware.Instrument.Name.Equals("CrossLabCS") )
                    {
                        HasReminderMessage = true;
                        ReminderMessage = "Please reboot the instrument now by pressing the power button for 30 seconds. The instrument will be disconnected from Red Cargo now.";
                    }

                    ShowButton(DialogResult.Done);
                    break;
                case FirmwareUpgradeStates.MlFwStateAbort:
                    State = "Firmware upgrade aborted.";
                    Utility.LogInfo("Firmware upgrade aborted.", m_selectedFirmware.Instrument.Name);
                    break;
                case FirmwareUpgradeStates.MlFwStateQuitUpgradeMode:
                    State = "Quit firmware upgrade mode.";
                    Utility.LogInfo("Quit firmware upgrade mode.", m_selectedFirmware.Instrument.Name);
                    ShowButton(DialogResult.Done);
                    break;
                case FirmwareUpgradeStates.MlFwStateStartUpgrade:
                    State = "Start firmware upgrade.";
                    break;
                case FirmwareUpgradeStates.MlFwStateUpgradeCommand:
                    State = "Firmware upgrade command sent.";
                    break;
                case FirmwareUpgradeStates.MlFwStateError:
                    State = "Firmware upgrade error.";
                    Utility.LogError("Firmware upgrade error.", m_selectedFirmware.Instrument.Name);
                    ShowButton(DialogResult.Done);
                    break;
                case FirmwareUpgradeStates.MlFwStateRestartUpgrade:
                    State = "Firmware upgrade restarted.";
                    break;
                case FirmwareUpgradeStates.MlFwStateTimeout:
                    State = "Firmware upgrade timed-out.";
                    Utility.LogError("Firmware upgrade timed-out.", m_selectedFirmware.Instrument.Name);
                    break;
                case FirmwareUpgradeStates.MlFwStateFilenotfound:
                    State = "Firmware upgrade file not found.";
                    Utility.LogError("Firmware upgrade file not found.", m_selectedFirmware.Instrument.Name);
                    break;
                case FirmwareUpgradeStates.MlFwStateDisconnected:
                    State = "Device disconnected.";
                    Utility.LogError("Device disconnected.", m_selectedFirmware.Instrument.Name);
                    ShowButton(DialogResult.Done);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Abort shows the busy indicator and the Abort button. Start shows only Start. Both clear
        /// any reminder. Done shows only Done and keeps the reminder. Any other value, such as
        /// Cancel, leaves everything as it was.
        /// </summary>
        private void ShowButton(DialogResult buttonName)
        {
            switch (buttonName)
            {
                case DialogResult.Abort:
                    ReminderMessage = string.Empty;
                    HasReminderMessage = false;
                    IsShowBusyLoading = true;
                    IsShowAbortButton = true;
                    IsShowStartButton = false;
                    IsShowDoneButton = false;
                    break;
                case DialogResult.Start:
                    ReminderMessage = string.Empty;
                    HasReminderMessage = false;
                    IsShowBusyLoading = false;
                    IsShowAbortButton = false;
                    IsShowStartButton = true;
                    IsShowDoneButton = false;
                    break;
                case DialogResult.Done:
                    IsShowBusyLoading = false;
                    IsShowAbortButton = false;
                    IsShowStartButton = false;
                    IsShowDoneButton = true;
                    break;
                default:
                    break;
            }
        }
        #endregion
    }
}

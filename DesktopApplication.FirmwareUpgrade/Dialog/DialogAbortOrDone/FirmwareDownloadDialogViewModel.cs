/*
 * Drives a dialog that compares the newest locally stored .fwf firmware for the selected
 * instrument with the version the cloud reports, offers a download when the cloud one is newer,
 * and installs the downloaded zip. The MEF constructor runs the version check at once and sets
 * State and the button layout from its result. Start begins an asynchronous WebClient download
 * into the temp folder. DownloadCompleted then moves the old matching files to a Backup subfolder,
 * extracts the package's .fwf entries into the firmware folder and switches to the Done layout.
 * Done and Cancel stop any running download, dispose the client and close the window through the
 * base class.
 */
using DesktopApplication.Common;
using DesktopApplication.Common.Control;
using DesktopApplication.FirmwareUpgrade.Dialog.DialogService;
using DesktopApplication.FirmwareUpgrade.Model;
using Prism.Commands;
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows;

namespace DesktopApplication.FirmwareUpgrade.Dialog.DialogAbortOrDone
{
    /// <summary>
    /// NonShared: each import gets its own instance, with its own client, state and selected
    /// firmware.
    /// </summary>
    [Export(typeof(FirmwareDownloadDialogViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FirmwareDownloadDialogViewModel : DialogViewModelBase
    {
        #region Attributes
        /// <summary>
        /// Raw cloud version string, shown unparsed in the download prompt.
        /// </summary>
        private string m_cloudFirmwareVersion;

        private bool m_isShowDoneButton;
        private bool m_isShowNoButton;
        private bool m_isShowStartButton;
        private bool m_isShowCancelButton;

        /// <summary>
        /// Status text for the dialog; besides progress it also receives exception messages and
        /// path errors.
        /// </summary>
        private string m_state;

        private SelectedFirmware m_selectedFirmware;

        /// <summary>
        /// This class only ever clears it, in the Start layout.
        /// </summary>
        private string m_reminderMessage;
        private bool m_hasReminderMessage;

        private bool m_isShowBusyLoading;

        /// <summary>
        /// Null until Start is clicked; Done and Cancel cancel it and dispose it when it is set.
        /// </summary>
        private WebClient m_client;
        #endregion

        #region Properties
        /// <summary>
        /// These properties raise PropertyChanged only when the value actually changes, so
        /// ShowButton can set every flag without redundant notifications.
        /// </summary>
        public string State
        {
            get { return m_state; }
            set
            {
                if (m_state != value)
                {
                    m_state = value;
                    RaisePropertyChanged("State");
                }
            }
        }

        public string ReminderMessage
        {
            get { return m_reminderMessage; }
            set
            {
                if (m_reminderMessage != value)
                {
                    m_reminderMessage = value;
                    RaisePropertyChanged("ReminderMessage");
                }
            }
        }

        public bool HasReminderMessage
        {
            get { return m_hasReminderMessage; }
            set
            {
                if (m_hasReminderMessage != value)
                {
                    m_hasReminderMessage = value;
                    RaisePropertyChanged("HasReminderMessage");
                }
            }
        }

        public bool IsShowBusyLoading
        {
            get { return m_isShowBusyLoading; }
            set
            {
                if (m_isShowBusyLoading != value)
                {
                    m_isShowBusyLoading = value;
                    RaisePropertyChanged("IsShowBusyLoading");
                }
            }
        }

        public bool IsShowDoneButton
        {
            get { return m_isShowDoneButton; }
            set
            {
                if (m_isShowDoneButton != value)
                {
                    m_isShowDoneButton = value;
                    RaisePropertyChanged("IsShowDoneButton");
                }
            }
        }

        public bool IsShowNoButton
        {
            get { return m_isShowNoButton; }
            set
            {
                if (m_isShowNoButton != value)
                {
                    m_isShowNoButton = value;
                    RaisePropertyChanged("IsShowNoButton");
                }
            }
        }

        public bool IsShowStartButton
        {
            get { return m_isShowStartButton; }
            set
            {
                if (m_isShowStartButton != value)
                {
                    m_isShowStartButton = value;
                    RaisePropertyChanged("IsShowStartButton");
                }
            }
        }

        public bool IsShowCancelButton
        {
            get { return m_isShowCancelButton; }
            set
            {
                if (m_isShowCancelButton != value)
                {
                    m_isShowCancelButton = value;
                    RaisePropertyChanged("IsShowCancelButton");
                }
            }
        }

        /// <summary>
        /// Done and Cancel receive the window as their parameter; Start takes none.
        /// </summary>
        public System.Windows.Input.ICommand DoneCommand { get; set; }
        public System.Windows.Input.ICommand StartCommand { get; set; }
        public System.Windows.Input.ICommand CancelCommand { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Only stores the message; commands, button flags and the selected firmware stay unset.
        /// </summary>
        public FirmwareDownloadDialogViewModel(string message)
            : base(message)
        {
            //Empty
        }

        /// <summary>
        /// Sets the up-to-date text and the Cancel layout first, so they remain whenever the
        /// version check returns false; a true result replaces both with the download prompt.
        /// </summary>
        [ImportingConstructor]
        public FirmwareDownloadDialogViewModel(object obj)
            : base(obj)
        {
            State = "Local firmware file is up to date.";
            ShowButton(DialogResult.Cancel);

            DoneCommand = new RelayCommand(OnDoneClicked);
            StartCommand = new DelegateCommand(OnStartClicked);
            CancelCommand = new RelayCommand(OnCancelClicked);

            // Must be a SelectedFirmware: the version check and every handler read its Instrument.
            m_selectedFirmware = obj as SelectedFirmware;

            // The base constructor hid both views; only the download view is shown here.
            FirmwareDownloadDialogVisibility = Visibility.Visible;

            if (CheckLatestFirmwareVersion())
            {
                State = string.Format("Newer firmware ({0}) available.\nDo you want to download?", m_cloudFirmwareVersion);
                ShowButton(DialogResult.Start);
            }
        }
        #endregion

        #region Command events
        /// <summary>
        /// CancelAsync makes the pending DownloadFileCompleted arrive with Cancelled set, so
        /// DownloadCompleted deletes the partial file.
        /// </summary>
        private void OnDoneClicked(object parameter)
        {
            if (m_client != null)
            {
                if (m_client.IsBusy)
                {
                    m_client.CancelAsync();
                }

                m_client.Dispose();
            }

            // A parameter that is not a Window only records the result and closes nothing.
            CloseDialogWithResult(parameter as Window, DialogResult.Done);
        }

        /// <summary>
        /// Cancel is the only button shown while downloading, so it also aborts a running download.
        /// </summary>
        private void OnCancelClicked(object parameter)
        {
            if (m_client != null)
            {
                if (m_client.IsBusy)
                {
                    m_client.CancelAsync();
                }

                m_client.Dispose();
            }

            CloseDialogWithResult(parameter as Window, DialogResult.Cancel);
        }

        /// <summary>
        /// With no internet connection nothing changes, and State and the buttons keep the prompt.
        /// For instrument name A and model B, the package A_B.zip is fetched from
        /// CloudPublicStoragePath + "A/B/A_B.zip" into the temp folder.
        /// </summary>
        private void OnStartClicked()
        {
            try
            {
                if (Utility.CheckForInternetConnection())
                {
                    string fileName = string.Format("{0}_{1}.zip", m_selectedFirmware.Instrument.Name, m_selectedFirmware.Instrument.Model);

                    string uri = FirmwareVersionCloudCheck.CloudPublicStoragePath +
                        string.Format("{0}/{1}/{2}", m_selectedFirmware.Instrument.Name, m_selectedFirmware.Instrument.Model, fileName);

                    string downloadFilePath = Path.Combine(Path.GetTempPath(), fileName);

                    // DownloadCompleted treats any file at this path as the downloaded package, so
                    // a leftover one from an earlier run is removed first.
                    if (File.Exists(downloadFilePath))
                    {
                        File.Delete(downloadFilePath);
                    }

                    m_client = new WebClient();
                    // The lambda passes the path to the handler, which opens the file and deletes
                    // it.
                    m_client.DownloadFileCompleted += (sender, e) => DownloadCompleted(downloadFilePath, sender, e);
                    // Returns at once; the rest happens in DownloadCompleted.
                    m_client.DownloadFileAsync(new Uri(uri), downloadFilePath);

                    State = "Downloading...";

                    Utility.LogInfo(string.Format("Start to download from {0}", uri), m_selectedFirmware.Instrument.Name);

                    // Cancel-only layout, so the user can abort the running download.
                    ShowButton(DialogResult.Cancel);

                    // Set after the Cancel layout, which hides the busy indicator.
                    IsShowBusyLoading = true;
                }
            }
            catch (Exception ex)
            {
                // A malformed URI, for example, lands here; the message is shown and only Done is
                // offered.
                State = ex.Message;

                Utility.LogError(ex.Message, m_selectedFirmware.Instrument.Name);

                ShowButton(DialogResult.Done);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns true only when the cloud version, compared part by part, is greater than the
        /// highest local one. m_cloudFirmwareVersion is set only in that case.
        /// </summary>
        private bool CheckLatestFirmwareVersion()
        {
            try
            {
                // The firmware folder is CommonApplicationData joined with the AppDataPath and
                // DefaultEncryptedFirmwarePath settings; a null setting value makes Path.Combine
                // throw, and the catch reports it.
                string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string appDataPath = Utility.GetAppSettingSection("AppDataPath");
                string defaultEncryptedFirmwareFolder = Utility.GetAppSettingSection("DefaultEncryptedFirmwarePath");
                string defaultEncryptedFirmwarePath = Path.Combine(commonAppDataPath, appDataPath, defaultEncryptedFirmwareFolder);

                // Stays 0.0 when no local file matches, so any parsable cloud version above it
                // counts as newer.
                Version latestLocalFirmwareVersion = new Version();

                if (!String.IsNullOrEmpty(defaultEncryptedFirmwarePath))
                {
                    if (Directory.Exists(defaultEncryptedFirmwarePath))
                    {
                        string[] fileList = Directory.GetFiles(defaultEncryptedFirmwarePath);

                        foreach (string filePath in fileList)
                        {
                            string fileName = Path.GetFileName(filePath);
                            string fileExtension = Path.GetExtension(filePath);

                            // The first underscore-separated part must equal the instrument's Name
                            // or AlternateName, compared case-sensitively.
                            if (!(fileName.Split('_')[0].Equals(m_selectedFirmware.Instrument.Name) || 
                                fileName.Split('_')[0].Equals(m_selectedFirmware.Instrument.AlternateName)))
                            {
                                continue;
                            }

                            // The second part must equal Model and the extension must be exactly
                            // .fwf; for A_B_2.01.05.fwf the parts are A, B and 2.01.05.fwf.
                            if (fileName.Split('_')[1].Equals(m_selectedFirmware.Instrument.Model) && fileExtension.Equals(".fwf"))
                            {
                                string localFirmwareFile = Path.GetFileNameWithoutExtension(filePath);
                                // A Name_Model file has no version part and is passed over.
                                if (localFirmwareFile.Split('_').Length < 3)
                                {
                                    continue;
                                }
                                // Taken from the name without its extension, so A_B_2.01.05 gives
                                // 2.01.05; any parts after the third are ignored.
                                string localFirmwareVersion = localFirmwareFile.Split('_')[2];

                                Version version;

                                // Parsed part by part, so "2.01.05" is 2.1.5. Versions that do
                                // not parse are ignored.
                                if (Version.TryParse(localFirmwareVersion, out version))
                                {
                                    // Keeps the highest version seen across all matching files.
                                    if (latestLocalFirmwareVersion < version)
                                    {
                                        latestLocalFirmwareVersion = version;
                                    }
                                }
                            }
                        }
                    }

                    // A null result is reported as a missing internet connection.
                    var cloudFirmwareInfo = FirmwareVersionCloudCheck.GetLatestCloudFirmwareInfo(m_selectedFirmware.Instrument);

                    if (cloudFirmwareInfo != null)
                    {
                        Version latestCloudFirmwareVersion;

                        // An unparsable cloud version returns false and leaves the up-to-date text
                        // in place. The comparison goes part by part, so cloud 2.1.10 beats local
                        // 2.1.5.
                        if (Version.TryParse(cloudFirmwareInfo.FirmwareVer, out latestCloudFirmwareVersion))
                        {
                            if (latestCloudFirmwareVersion > latestLocalFirmwareVersion)
                            {
                                // Kept as the raw string, so the prompt shows it exactly as the
                                // cloud reported it.
                                m_cloudFirmwareVersion = cloudFirmwareInfo.FirmwareVer;

                                return true;
                            }
                        }
                    }
                    else
                    {
                        Utility.LogError("No internet connection.", m_selectedFirmware.Instrument.Name);
                        State = "No internet connection.";
                    }
                }
                else
                {
                    // Reached only when the combined folder path is null or empty.
                    Utility.LogError(string.Format("{0} not exists.", defaultEncryptedFirmwarePath), m_selectedFirmware.Instrument.Name);
                    State = string.Format("{0} not exists.", defaultEncryptedFirmwarePath);
                }

                return false;
            }
            catch (Exception ex)
            {
                Utility.LogError(ex.Message, m_selectedFirmware.Instrument.Name);

                State = ex.Message;

                return false;
            }
        }

        /// <summary>
        /// Runs when the WebClient download ends, whether it finished, failed or was cancelled.
        /// Every branch ends in the Done layout, and the temp file is deleted unless an exception
        /// intervenes.
        /// </summary>
        private void DownloadCompleted(string downloadFilePath, object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Cancelled)
                {
                    // File.Delete does nothing when the partial file was never created.
                    File.Delete(downloadFilePath);

                    ShowButton(DialogResult.Done);
                    return;
                }

                // Success is judged only by the file being present.
                if (File.Exists(downloadFilePath))
                {
                    using (ZipArchive archive = ZipFile.Open(downloadFilePath, ZipArchiveMode.Update))
                    {
                        // Old files are moved away only when the package holds firmware; a package
                        // without any leaves them in place and is reported as failed.
                        if (archive.Entries.Any(entry => entry.FullName.EndsWith(".fwf", StringComparison.OrdinalIgnoreCase)))
                        {
                            // Backup runs before extraction because it moves every matching .fwf
                            // in the folder; run afterwards, it would move the new files too. It
                            // catches its own errors, so extraction still goes ahead.
                            BackupPreviousFirmware();

                            foreach (var entry in archive.Entries)
                            {
                                if (entry.FullName.EndsWith(".fwf", StringComparison.OrdinalIgnoreCase))
                                {


                                    // The firmware folder path is rebuilt here the same way as in
                                    // the version check.
                                    string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                                    string appDataPath = Utility.GetAppSettingSection("AppDataPath");
                                    string defaultEncryptedFirmwareFolder = Utility.GetAppSettingSection("DefaultEncryptedFirmwarePath");
                                    string defaultEncryptedFirmwarePath = Path.Combine(commonAppDataPath, appDataPath, defaultEncryptedFirmwareFolder);


                                    // The trailing separator keeps a sibling folder such as C:\Fw2
                                    // from matching the base C:\Fw\. GetFullPath resolves ..
                                    // segments, so an entry named ..\x.fwf lands outside the base
                                    // and is skipped.
                                    string basePath = Path.GetFullPath(defaultEncryptedFirmwarePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                    string targetPath = Path.GetFullPath(Path.Combine(defaultEncryptedFirmwarePath, entry.FullName));

                                    if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                                    {
                                        Utility.LogError(string.Format("Skipped {0}: outside of firmware folder.", entry.FullName), m_selectedFirmware.Instrument.Name);
                                        continue;
                                    }

                                    if (!Directory.Exists(defaultEncryptedFirmwarePath))
                                    {
                                        Directory.CreateDirectory(defaultEncryptedFirmwarePath);
                                    }

                                    using (Stream stream = entry.Open())
                                    {
                                        // File.Create replaces any file of the same name; the
                                        // entry's uncompressed length sizes both the buffer and
                                        // the copy.
                                        using (var writer = File.Create(targetPath, (int)stream.Length))
                                        {
                                            byte[] byteArray = new byte[stream.Length];

                                            stream.Read(byteArray, 0, byteArray.Length);
                                            writer.Write(byteArray, 0, byteArray.Length);
                                        }
                                    }

                                    Utility.LogInfo(string.Format("Successfully download {0}", entry.FullName), m_selectedFirmware.Instrument.Name);
                                }
                            }

                            // Set once after the loop, however many entries the folder check
                            // skipped.
                            State = "Successfully Download.";
                        }
                        else
                        {
                            State = "Failed to Download.";
                        }
                    }

                    // Deleted only after the using block has closed the archive, which holds the
                    // file open until then.
                    File.Delete(downloadFilePath);
                }
                else
                {
                    State = "Failed to Download.";
                }

                ShowButton(DialogResult.Done);
            }
            catch (Exception ex)
            {
                // When the failure comes before the delete above, the zip stays in the temp folder
                // until the next Start removes it.
                State = "Failed to Download.";

                Utility.LogError(ex.Message, m_selectedFirmware.Instrument.Name);

                ShowButton(DialogResult.Done);
            }
        }

        /// <summary>
        /// Moves each .fwf in the firmware folder that matches this instrument, by the same name
        /// rules as the version check, into a Backup subfolder. Failures are logged and written to
        /// State, which DownloadCompleted later overwrites with its own result.
        /// </summary>
        private void BackupPreviousFirmware()
        {
            try
            {
                string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                string appDataPath = Utility.GetAppSettingSection("AppDataPath");
                string defaultEncryptedFirmwareFolder = Utility.GetAppSettingSection("DefaultEncryptedFirmwarePath");
                string defaultEncryptedFirmwarePath = Path.Combine(commonAppDataPath, appDataPath, defaultEncryptedFirmwareFolder);

                // Backup sits inside the firmware folder, but Directory.GetFiles lists only the
                // top level, so backed-up files are not matched again.
                string backupDirectory = Path.Combine(commonAppDataPath, appDataPath, defaultEncryptedFirmwareFolder, "Backup");
                if (!string.IsNullOrEmpty(defaultEncryptedFirmwarePath) && Directory.Exists(defaultEncryptedFirmwarePath))
                {
                    string[] fileList = Directory.GetFiles(defaultEncryptedFirmwarePath);

                    foreach (string filePath in fileList)
                    {
                        string fileName = Path.GetFileName(filePath);
                        string fileExtension = Path.GetExtension(filePath);

                        if (!(fileName.Split('_')[0].Equals(m_selectedFirmware.Instrument.Name) ||
                                    fileName.Split('_')[0].Equals(m_selectedFirmware.Instrument.AlternateName)))
                        {
                            continue;
                        }

                        if (fileName.Split('_')[1].Equals(m_selectedFirmware.Instrument.Model) && fileExtension.Equals(".fwf"))
                        {
                            if (!Directory.Exists(backupDirectory))
                            {
                                Directory.CreateDirectory(backupDirectory);
                            }

                            FileInfo fileToMove = new FileInfo(filePath);

                            string destFile = Path.Combine(backupDirectory, fileName);

                            // Only one backup per file name is kept: MoveTo fails when the
                            // destination exists, so the older copy is deleted first.
                            if (File.Exists(destFile))
                            {
                                File.Delete(destFile);
                            }

                            fileToMove.MoveTo(destFile);

                            Utility.LogInfo(string.Format("Backup previous firmware to {0}.", destFile), m_selectedFirmware.Instrument.Name);
                        }
                    }
                }
                else
                {
                    // When the folder is missing, this message is soon replaced, because
                    // extraction then creates the folder and sets State again.
                    Utility.LogError(string.Format("{0} not exists.", defaultEncryptedFirmwarePath), m_selectedFirmware.Instrument.Name);
                    State = string.Format("{0} not exists.", defaultEncryptedFirmwarePath);
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex.Message, m_selectedFirmware.Instrument.Name);
                State = ex.Message;
            }
        }

        /// <summary>
        /// Maps a result to a button layout: Start shows No and Start, Done shows only Done, and
        /// Cancel shows only Cancel. Each of them clears the busy indicator, only Start clears the
        /// reminder, and any other value changes nothing.
        /// </summary>
        private void ShowButton(DialogResult buttonName)
        {
            switch (buttonName)
            {
                case DialogResult.Start:
                    ReminderMessage = string.Empty;
                    HasReminderMessage = false;
                    IsShowBusyLoading = false;
                    IsShowNoButton = true;
                    IsShowStartButton = true;
                    IsShowCancelButton = false;
                    IsShowDoneButton = false;
                    break;
                case DialogResult.Done:
                    IsShowBusyLoading = false;
                    IsShowNoButton = false;
                    IsShowStartButton = false;
                    IsShowCancelButton = false;
                    IsShowDoneButton = true;
                    break;
                case DialogResult.Cancel:
                    IsShowBusyLoading = false;
                    IsShowNoButton = false;
                    IsShowStartButton = false;
                    IsShowCancelButton = true;
                    IsShowDoneButton = false;
                    break;
            }
        }
        #endregion
    }
}

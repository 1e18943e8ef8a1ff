/*
 * Drives the firmware packing dialog. It takes a SelectedBinaryFile from the dialog facade, and
 * Start runs the steps on a worker thread: rebuild the output folder, copy the binary in, write
 * FirmwareInfo.xml and call PgpEncryptor.PackFirmware. Each step posts a message to State, and
 * ShowButton switches the visible controls between the start, busy and done layouts. On success
 * the path of the packed .fwf file is written back into the shared SelectedBinaryFile; on either
 * checked failure the folder is removed and the path is set empty. Done and Cancel record a result
 * on the base class and close the window passed as the command parameter.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DesktopApplication.Common;
using DesktopApplication.Common.Control;
using DesktopApplication.FirmwareEncrypt.Dialog.DialogService;
using DesktopApplication.FirmwareEncrypt.Model;
using DesktopApplication.FirmwareUpgrade.Model;
using DesktopApplication.PgpEncrypt;

namespace DesktopApplication.FirmwareEncrypt.Dialog.DialogAbortOrDone
{
    /// <summary>
    /// MEF creates a new instance for each import; DialogFacade also builds one directly with new
    /// for every dialog it shows.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof (DialogAbortOrDoneViewModel))]
    public class DialogAbortOrDoneViewModel : DialogViewModelBase
    {
        #region Instance Variables
        private bool m_isShowAbortButton;

        private bool m_isShowDoneButton;

        private bool m_isShowStartButton;

        private string m_state;

        private bool m_isShowBusyLoading;
        /// <summary>
        /// This is the same object the caller built, held by reference. OnStartClicked reads its
        /// inputs and writes EncryptedFirmwareFilePath back into it, which is how the result leaves
        /// the dialog.
        /// </summary>
        private SelectedBinaryFile SelectedBinaryFile { get; set; }
        #endregion


        #region Constructor
        public DialogAbortOrDoneViewModel( string message )
            : base( message )
        {} 

        /// <summary>
        /// Starts in the Start layout with a prompt. The as cast at the end yields null when obj is
        /// not a SelectedBinaryFile; then the Directory.Exists step in OnStartClicked throws on it,
        /// and the catch there reports the error through State.
        /// </summary>
        [ImportingConstructor]
        public DialogAbortOrDoneViewModel(
            object obj)
            : base(obj)
        {
            State = "Click start to begin the firmware encryption process.";
            ShowButton(DialogResult.Start);
            DoneCommand = new RelayCommand(OnDoneClicked);
            // The packing runs on a worker thread, so the window keeps drawing its progress.
            StartCommand = new RelayCommand(parameter => Task.Run(() => OnStartClicked(parameter)));
            CancelCommand = new RelayCommand(OnCancelClicked);
            SelectedBinaryFile = obj as SelectedBinaryFile;
        }
        #endregion




        public string State
        {
            get { return m_state; }
            set { if ( m_state != value )
            {
                m_state = value;
                RaisePropertyChanged( "State" );
            } }
        }

        public bool IsShowBusyLoading
        {
            get { return m_isShowBusyLoading; }
            set { if ( m_isShowBusyLoading != value )
            {
                m_isShowBusyLoading = value;
                RaisePropertyChanged( "IsShowBusyLoading" );
            } }
        }

        public bool IsShowAbortButton
        {
            get { return m_isShowAbortButton; }
            set { if ( m_isShowAbortButton != value )
            {
                m_isShowAbortButton = value;
                RaisePropertyChanged( "IsShowAbortButton" );
            } }
        }

        public bool IsShowDoneButton
        {
            get { return m_isShowDoneButton; }
            set { if ( m_isShowDoneButton != value )
            {
                m_isShowDoneButton = value;
                RaisePropertyChanged( "IsShowDoneButton" );
            } }
        }

        public bool IsShowStartButton
        {
            get { return m_isShowStartButton; }
            set { if ( m_isShowStartButton != value )
            {
                m_isShowStartButton = value;
                RaisePropertyChanged( "IsShowStartButton" );
            } }
        }

        public ICommand AbortCommand { get; set; }

        public ICommand DoneCommand { get; set; }

        public ICommand StartCommand { get; set; }

        public ICommand CancelCommand { get; set; }

        private void OnDoneClicked( object parameter )
        {
            // Done and Cancel differ only in the result they record. Both set the window's
            // DialogResult, which closes it and lets DialogFacade.ShowDialog return.
            CloseDialogWithResult( parameter as Window, DialogResult.Done );
        }

        private void OnCancelClicked( object parameter )
        {
            CloseDialogWithResult( parameter as Window, DialogResult.Cancel );
        }

        /// <summary>
        /// Runs every step on a worker thread. On each failure it reports through State, clears the
        /// output path and offers Done.
        /// </summary>
        private void OnStartClicked( object parameter )
        {
            try
            {
                // Abort stands for the running layout here: the busy indicator is on, and Start
                // and Done are hidden while the steps run.
                ShowButton( DialogResult.Abort ); 
                State = "Initializing firmware encryption process.";

                // A folder left by an earlier run with the same instrument, model and version is
                // deleted recursively, so the pack starts from an empty folder.
                if ( Directory.Exists( SelectedBinaryFile.NewDestination ) )
                {
                    Directory.Delete( SelectedBinaryFile.NewDestination, true );
                }

                State = "Creating a new directory.";
                Directory.CreateDirectory( SelectedBinaryFile.NewDestination );

                State = "Copying the binary file to the new directory.";
                // Overwrite is true, and the copy keeps the binary's own file name inside the new
                // folder.
                File.Copy( SelectedBinaryFile.SourceDestination, Path.Combine( SelectedBinaryFile.NewDestination, SelectedBinaryFile.BinaryFileName ), true );

                State = "Constructing firmware information file.";

                var isSuccessful = ConstructFirmwareInfoXml( SelectedBinaryFile.NewDestination );

                // On failure the half-built folder is removed and the path is set empty.
                // FirmwareEncryptViewModel treats an empty path after Done as nothing to show.
                if ( !isSuccessful )
                {
                    if ( Directory.Exists( SelectedBinaryFile.NewDestination ) )
                    {
                        State = "Deleting the newly created directory.";
                        Directory.Delete( SelectedBinaryFile.NewDestination, true );
                    }
                    State = "Firmware information file construction has failed.";

                    SelectedBinaryFile.EncryptedFirmwareFilePath = string.Empty;
                    ShowButton( DialogResult.Done );
                    return;
                }

                State = "Encrypting the firmware file.";

                // The pack folder is passed as both arguments; the returned bool is the only
                // success signal checked here.
                var isEncryptionSuccessful = PgpEncryptor.PackFirmware( SelectedBinaryFile.NewDestination, SelectedBinaryFile.NewDestination );

                if ( !isEncryptionSuccessful )
                {
                    if ( Directory.Exists( SelectedBinaryFile.NewDestination ) )
                    {
                        State = "Deleting the newly created directory.";
                        Directory.Delete( SelectedBinaryFile.NewDestination, true );
                    }
                    State = "Firmware file encryption has failed.";

                    SelectedBinaryFile.EncryptedFirmwareFilePath = string.Empty;
                    ShowButton( DialogResult.Done );
                    return;
                }

                State = "Firmware file encryption successful.";
                // The path names a .fwf file after the folder itself. For example, NewDestination
                // ...\Desktop\Alpha_M1_1.2.0003.0004_Pack gives
                // ...\Alpha_M1_1.2.0003.0004_Pack\Alpha_M1_1.2.0003.0004_Pack.fwf.
                SelectedBinaryFile.EncryptedFirmwareFilePath = string.Format( "{0}\\{1}.fwf",
                    SelectedBinaryFile.NewDestination, Path.GetFileName( SelectedBinaryFile.NewDestination ) );

                ShowButton( DialogResult.Done );
            }
            catch ( Exception exception )
            {
                // Any exception from the steps above lands here and only updates State and the
                // layout. The caller creates a new SelectedBinaryFile for every run, so a failure
                // before the success step leaves EncryptedFirmwareFilePath null and no path is
                // shown.
                State = string.Format( "Firmware file encryption error. {0}", exception.Message );
                ShowButton( DialogResult.Done );
            }
        }

        /// <summary>
        /// Builds MiniLobsterFirmwareInfo from the selected file's instrument, model, version and
        /// binary name, then serializes it into the given folder. The result is the bool that
        /// Utility.XMLWrite returns.
        /// </summary>
        private bool ConstructFirmwareInfoXml( string folderPath )
        {
            var firmwareInfo = new MiniLobsterFirmwareInfo()
            {
                Instrument = SelectedBinaryFile.InstrumentName,
                Model = SelectedBinaryFile.Model,
                FirmwareVer = SelectedBinaryFile.FirmwareVersion,
                FirmwareFilename = SelectedBinaryFile.BinaryFileName
            };


            // The name is fixed, so the info file always sits next to the copied binary in the
            // pack folder.
            var absoluteFilePath = Path.Combine( folderPath, "FirmwareInfo.xml" );
            return Utility.XMLWrite( firmwareInfo, typeof (MiniLobsterFirmwareInfo), absoluteFilePath );
        } 

        /// <summary>
        /// Sets the three visibility flags for a layout; Cancel matches no case and leaves them
        /// unchanged.
        /// </summary>
        private void ShowButton( DialogResult buttonName )
        {
            switch ( buttonName )
            {
                case DialogResult.Abort:
                    IsShowBusyLoading = true;
                    IsShowStartButton = false;
                    IsShowDoneButton = false;
                    break;

                case DialogResult.Start:
                    IsShowBusyLoading = false;
                    IsShowStartButton = true;
                    IsShowDoneButton = false;
                    break;

                case DialogResult.Done:
                    IsShowBusyLoading = false;
                    IsShowStartButton = false;
                    IsShowDoneButton = true;
                    break;

            }
        }
    }
}

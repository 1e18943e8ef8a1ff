/*
 * Backs the main view. The user picks a .bin file, chooses an instrument from a list read out of
 * an embedded InstrumentConfiguration.xml, and types a firmware version. Encrypt checks all three
 * inputs and raises a HasNo* flag for each one that is missing or malformed. It then names a pack
 * folder on the desktop, hands a new SelectedBinaryFile to the dialog facade and waits for the
 * modal dialog to finish. When the dialog ends with Done and has written a non-empty
 * EncryptedFirmwareFilePath, that path is shown. Browse resets every field and flag before it
 * opens the file picker.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using DesktopApplication.Common.Control;
using DesktopApplication.Common.Models;
using DesktopApplication.Common.ViewModels;
using System;
using DesktopApplication.FirmwareEncrypt.Dialog.DialogFacade;
using DesktopApplication.FirmwareEncrypt.Dialog.DialogService;
using DesktopApplication.FirmwareEncrypt.Model;
using Prism.Commands;

namespace DesktopApplication.FirmwareEncrypt.ViewModel
{
    [PartCreationPolicy( CreationPolicy.NonShared)]
    [Export(typeof (FirmwareEncryptViewModel))]
    public class FirmwareEncryptViewModel : ViewModelBase
    {
        /// <summary>
        /// Created directly, so each instance has its own facade rather than the singleton bound in
        /// the Ninject module.
        /// </summary>
        readonly IDialogFacade r_dialogFacade = new DialogFacade();

        /// <summary>
        /// Filled once by LoadEmbeddedInstrumentConfigurationFile in the constructor and read only
        /// to build InstrumentList.
        /// </summary>
        private InstrumentConfiguration m_instrumentConfiguration;

        private string m_selectedBinFilePath;

        private bool m_isShowFirmwareInfoDetails;

        private string m_binaryFileName;

        private string m_firmwareVersion;

        private string m_selectedInstrumentName;

        private string m_encryptedFirmwareFilePath;

        private bool m_showEncryptedFirmwareFilePath;

        /// <summary>
        /// The three HasNo* flags mark missing or invalid inputs. EncryptButtonClicked sets them,
        /// and the setters of FirmwareVersion and SelectedInstrumentName also keep their own flag
        /// in step with whether the value is empty.
        /// </summary>
        private bool m_hasNoSelectedInstrumentName;

        private bool m_hasNoSelectedBinFilePath;

        private bool m_hasNoFirmwareVersion;

        /// <summary>
        /// Holds display strings of the form Name(Model); EncryptButtonClicked splits the selected
        /// one back into its two parts.
        /// </summary>
        public List<string> InstrumentList { get; set; }

        public ICommand BrowseCommand { get; set; }

        public ICommand EncryptCommand { get; set; }

        public bool IsShowFirmwareInfoDetails
        {
            get { return m_isShowFirmwareInfoDetails; }
            set { if ( m_isShowFirmwareInfoDetails != value )
            {
                m_isShowFirmwareInfoDetails = value;
                RaisePropertyChanged( "IsShowFirmwareInfoDetails" );
            } }
        }

        public bool ShowEncryptedFirmwareFilePath
        {
            get { return m_showEncryptedFirmwareFilePath; }
            set
            {
                if ( m_showEncryptedFirmwareFilePath != value )
                {
                    m_showEncryptedFirmwareFilePath = value;
                    RaisePropertyChanged( "ShowEncryptedFirmwareFilePath" );
                }
            }
        }

        public bool HasNoSelectedBinFilePath
        {
            get { return m_hasNoSelectedBinFilePath; }
            set
            {
                if ( m_hasNoSelectedBinFilePath != value )
                {
                    m_hasNoSelectedBinFilePath = value;
                    RaisePropertyChanged( "HasNoSelectedBinFilePath" );
                }
            }
        }
        public bool HasNoFirmwareVersion
        {
            get { return m_hasNoFirmwareVersion; }
            set
            {
                if ( m_hasNoFirmwareVersion != value )
                {
                    m_hasNoFirmwareVersion = value;
                    RaisePropertyChanged( "HasNoFirmwareVersion" );
                }
            }
        }
        public bool HasNoSelectedInstrumentName
        {
            get { return m_hasNoSelectedInstrumentName; }
            set { if ( m_hasNoSelectedInstrumentName != value )
            {
                m_hasNoSelectedInstrumentName = value;
                RaisePropertyChanged( "HasNoSelectedInstrumentName" );
            } }
        }

        public string EncryptedFirmwareFilePath
        {
            get { return m_encryptedFirmwareFilePath; }
            set
            {
                if ( m_encryptedFirmwareFilePath != value )
                {
                    m_encryptedFirmwareFilePath = value;
                    RaisePropertyChanged( "EncryptedFirmwareFilePath" );
                }
            }
        }


        public string BinaryFileName
        {
            get { return m_binaryFileName; }
            set { if ( m_binaryFileName != value )
            {
                m_binaryFileName = value;
                RaisePropertyChanged( "BinaryFileName" );
            } }
        }

        public string FirmwareVersion
        {
            get { return m_firmwareVersion; }
            set { if ( m_firmwareVersion != value )
            {
                // The flag follows emptiness on every change, so typing any text clears the hint.
                // The version format is checked only in EncryptButtonClicked.
                m_firmwareVersion = value; 
                if ( string.IsNullOrEmpty( m_firmwareVersion ) )
                {
                    HasNoFirmwareVersion = true;
                }
                else
                {
                    HasNoFirmwareVersion = false;
                }
                RaisePropertyChanged( "FirmwareVersion" );
            } }
        }

        public string SelectedBinFilePath
        {
            get { return m_selectedBinFilePath; }
            set { if ( m_selectedBinFilePath != value )
            {
                m_selectedBinFilePath = value;
                // Only a non-empty path turns the details on. Setting the path empty does not hide
                // them; BrowseButtonClicked and EncryptButtonClicked do that explicitly.
                if ( !string.IsNullOrEmpty( m_selectedBinFilePath ) )
                {
                    IsShowFirmwareInfoDetails = true;
                }
                RaisePropertyChanged( "SelectedBinFilePath" );
            } }
        }

        public string SelectedInstrumentName
        {
            get { return m_selectedInstrumentName; }
            set
            {
                if ( m_selectedInstrumentName != value )
                {
                    m_selectedInstrumentName = value;
                    // As with FirmwareVersion, the flag tracks emptiness: null or empty raises it,
                    // and choosing an entry clears it.
                    if ( string.IsNullOrEmpty( m_selectedInstrumentName ) )
                    {
                        HasNoSelectedInstrumentName = true;
                    }
                    else
                    {
                        HasNoSelectedInstrumentName = false;
                    }
                    RaisePropertyChanged( "SelectedInstrumentName" );
                }
            }
        } 

        #region Constructor
        [ImportingConstructor]
        public FirmwareEncryptViewModel()
        {
            SelectedBinFilePath = string.Empty;
            BrowseCommand = new DelegateCommand( BrowseButtonClicked );
            EncryptCommand = new RelayCommand( EncryptButtonClicked );
            InstrumentList = new List<string>();
            EncryptedFirmwareFilePath = string.Empty;
            ShowEncryptedFirmwareFilePath = false;
            HasNoSelectedInstrumentName = false;
            HasNoSelectedBinFilePath = false;
            HasNoFirmwareVersion = false;
            // Throws when the embedded resource is missing, so construction fails; the loop below
            // relies on m_instrumentConfiguration having been set here.
            LoadEmbeddedInstrumentConfigurationFile();
            
            if ( m_instrumentConfiguration.InstrumentList != null &&
                 m_instrumentConfiguration.InstrumentList.Count > 0 )
            {
                foreach ( var instrument in m_instrumentConfiguration.InstrumentList )
                {
                    // For an instrument with Name Alpha and Model M1, the entry is Alpha(M1).
                    InstrumentList.Add(string.Format("{0}({1})", instrument.Name, instrument.Model));
                }
            }
        }
        #endregion


        /// <summary>
        /// Clears the whole form before the picker opens, so cancelling the picker leaves an empty
        /// form with only HasNoSelectedBinFilePath raised.
        /// </summary>
        private void BrowseButtonClicked()
        {
            IsShowFirmwareInfoDetails = false;
            FirmwareVersion = string.Empty;
            BinaryFileName = string.Empty;
            SelectedBinFilePath = string.Empty;
            ShowEncryptedFirmwareFilePath = false;
            HasNoSelectedBinFilePath = false;
            // Setting null can raise HasNoSelectedInstrumentName through the setter, so the next
            // line lowers it again.
            SelectedInstrumentName = null;
            HasNoSelectedInstrumentName = false;
            FirmwareVersion = string.Empty;
            // Needed because emptying FirmwareVersion above can raise this flag through its
            // setter.
            HasNoFirmwareVersion = false ;
            BinaryFileName = string.Empty;
            var openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Binary Files (*.bin)|*.bin";

            // ShowDialog returns a nullable bool. Only true counts as a chosen file; false or null
            // take the cancel branch.
            if ( openFileDialog.ShowDialog() == true )
            {
                SelectedBinFilePath = openFileDialog.FileName;
                BinaryFileName = Path.GetFileName( SelectedBinFilePath );
            }
            else
            {
                HasNoSelectedBinFilePath = true;
                BinaryFileName = string.Empty;
            }
        }

        private void EncryptButtonClicked( object parameter )
        {
            // Validation checks every input before returning, so all missing fields are flagged in
            // one click rather than one at a time.
            bool hasNoData = false;
            ShowEncryptedFirmwareFilePath = false;
            HasNoSelectedBinFilePath = string.IsNullOrEmpty( SelectedBinFilePath );
            HasNoFirmwareVersion = false;
            HasNoSelectedInstrumentName = false;
            // The details panel follows whether a binary path exists.
            IsShowFirmwareInfoDetails = !HasNoSelectedBinFilePath;

            if (string.IsNullOrEmpty(SelectedBinFilePath))
            {
                hasNoData = true;
                HasNoSelectedBinFilePath = true;
                BinaryFileName = string.Empty;
            }

            if ( string.IsNullOrEmpty( SelectedInstrumentName ) )
            {
                HasNoSelectedInstrumentName = true;
                hasNoData = true;
            }

            // The whole version is digit groups of 1, 1, 4 and 4 between dots, for example
            // 1.2.0003.0004.
            var pattern = @"^\d{1}\.\d{1}\.\d{4}\.\d{4}$";

            if ( string.IsNullOrEmpty( FirmwareVersion ) || !Regex.Match( FirmwareVersion, pattern ).Success )
            {
                HasNoFirmwareVersion = true;
                hasNoData = true;
            }

            if ( hasNoData )
            {
                return;
            }

            // Splitting Alpha(M1) on both parentheses yields Alpha, M1 and an empty string, so
            // index 0 is the name and index 1 is the model.
            var instrumentName = SelectedInstrumentName.Split( '(', ')' )[0];
            var model = SelectedInstrumentName.Split( '(', ')' )[1];

            // For Alpha, M1 and 1.2.0003.0004, the folder is Alpha_M1_1.2.0003.0004_Pack on the
            // user's desktop; the dialog deletes any existing folder of that name before packing.
            var newDestination = Path.Combine(
                Environment.GetFolderPath( Environment.SpecialFolder.Desktop ),
                string.Format( "{0}_{1}_{2}_Pack", instrumentName, model, FirmwareVersion ) );

            var selectedBinFile = new SelectedBinaryFile()
            {
                InstrumentName = instrumentName,
                Model = model,
                FirmwareVersion = FirmwareVersion,
                BinaryFileName = BinaryFileName,
                SourceDestination = SelectedBinFilePath,
                NewDestination = newDestination
            };
            // Blocks until the modal dialog closes; the window in the command parameter, if there
            // is one, becomes its owner.
            var result = r_dialogFacade.ShowDialog(selectedBinFile, parameter as Window);

            // Cancel, or closing the window some other way, leaves the path hidden, because it was
            // turned off at the start of this method. After Done on a failed run the path is empty
            // or null, so it stays hidden too.
            if ( result == DialogResult.Done )
            {
                EncryptedFirmwareFilePath = selectedBinFile.EncryptedFirmwareFilePath;
                if(!string.IsNullOrEmpty(EncryptedFirmwareFilePath))
                {
                    ShowEncryptedFirmwareFilePath = true;
                }
            }
        }

        /// <summary>
        /// Reads the XML resource embedded in this assembly under its full manifest name and
        /// deserializes it into m_instrumentConfiguration.
        /// </summary>
        private void LoadEmbeddedInstrumentConfigurationFile()
        {
            using (
                Stream stream =
                    GetType().Assembly.GetManifestResourceStream( "DesktopApplication.FirmwareEncrypt.InstrumentConfiguration.xml" ) )
            {
                // A missing resource surfaces as a NullReferenceException, which propagates out of
                // the constructor.
                if ( stream == null )
                {
                    throw new System.NullReferenceException();
                }
                var reader = new XmlSerializer(typeof (InstrumentConfiguration));
                using ( var textReader = new StreamReader( stream ) )
                {
                    m_instrumentConfiguration = (InstrumentConfiguration)reader.Deserialize( textReader );
                    textReader.Close();
                }
            }
        }
    }
}

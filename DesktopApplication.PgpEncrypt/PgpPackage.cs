/*
 * Signs the top-level files of a folder into one compressed PGP package and unpacks such a package
 * into a folder, keeping the output only when the signatures check out. During Unpack, one reader
 * event strips invalid characters from each embedded file name, opens that file under the output
 * folder and records its path. A second event folds each batch of signature results into two
 * flags, which SignaturesValid combines. If reading fails or the signatures are not valid, the
 * recorded files are deleted and an exception reaches the caller. The reader, the output folder,
 * the list and the flags are instance fields, so overlapping calls on one instance would share
 * them.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using SBPGPKeys;
using SBPGP;
using SBUtils;
using SBStringList;

namespace DesktopApplication.PgpEncrypt
{
    public class PgpPackage : PgpInitBase
    {
        #region Private members
        private TElPGPWriter m_pgpWriter;
        private TElPGPReader m_pgpReader;
        /// <summary>
        /// Holds at most the first secret key of the shared keyring. Pack uses it for signing, and
        /// Encrypt and Decrypt use it as their key set.
        /// </summary>
        private readonly TElPGPKeyring r_secKeyring;
        /// <summary>
        /// Output folder of the Unpack in progress, read by the output-stream handler.
        /// </summary>
        private string m_tmpDescDir;
        private readonly char[] r_invalidFileChars;
        /// <summary>
        /// Full paths written by the Unpack in progress, kept so that a failure can remove them.
        /// </summary>
        private readonly ArrayList r_createdFiles = new ArrayList();
        private bool m_signaturesSeen;
        /// <summary>
        /// Any empty or non-valid batch sets this flag, and it outweighs every valid batch seen.
        /// </summary>
        private bool m_signaturesFailed;
        #endregion

        #region Constructors
        public PgpPackage()
            : base()
        {
            r_invalidFileChars = Path.GetInvalidFileNameChars();
            r_secKeyring = new TElPGPKeyring();
            // Only the first secret key is copied; it is used for signing, encrypting and
            // decrypting. Without one, packages can still be unpacked and validated.
            if (Keyring.SecretCount > 0)
                r_secKeyring.AddSecretKey(Keyring.get_SecretKeys(0));
        }
        #endregion

        #region Private Methods
        private void PGPReader_OnCreateOutputStream(object sender, string filename, DateTime timeStamp, ref Stream stream, ref bool freeOnExit)
        {
            // Path separators are among the removed characters, so a name such as "fw/a:b.bin"
            // becomes "fwab.bin" and loses its folder parts.
            foreach (var c in r_invalidFileChars)
                if (filename.Contains(c))
                    filename = filename.Replace(c.ToString(), string.Empty);

            var fullPath = Path.Combine(m_tmpDescDir, filename);
            // FileMode.Create overwrites a file of the same name already in the folder.
            stream = new FileStream(fullPath, FileMode.Create);
            // The path is recorded before any data is written, so a failure partway through a file
            // still deletes it.
            r_createdFiles.Add(fullPath);
            freeOnExit = true;
        }

        private void PGPReader_OnSignatures(object sender, TElPGPSignature[] signatures, TSBPGPSignatureValidity[] validities)
        {
            // A null or empty validity array counts as a failure, and so does a batch with even
            // one entry other than svValid.
            if (validities == null || validities.Length == 0 ||
                validities.Any(v => v != TSBPGPSignatureValidity.svValid))
                m_signaturesFailed = true;
            else
                m_signaturesSeen = true;
        }

        private bool SignaturesValid()
        {
            // If the signatures event never fires, m_signaturesSeen stays false and the package is
            // rejected.
            return m_signaturesSeen && !m_signaturesFailed;
        }

        private void DeleteCreatedFiles()
        {
            foreach (string path in r_createdFiles)
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            // Clearing the list stops a later failure from deleting the same paths again.
            r_createdFiles.Clear();
        }
        #endregion

        #region Pgp regular operations

        /// <summary>
        /// The streams are passed by ref but are never reassigned here.
        /// </summary>
        public void Encrypt(ref Stream inputStream, ref Stream outputStream)
        {
            var pgpWriter = new TElPGPWriter();
            pgpWriter.EncryptingKeys = r_secKeyring;
            pgpWriter.Encrypt(inputStream, outputStream, 0);
            pgpWriter.Dispose();
        }

        public void Decrypt(ref Stream inputStream, ref Stream outputStream)
        {
            var pgpReader = new TElPGPReader();
            pgpReader.DecryptingKeys = r_secKeyring;
            pgpReader.OutputStream = outputStream;
            pgpReader.DecryptAndVerify(inputStream, 0);
            pgpReader.Dispose();
        }

        public void Pack(string sourceDirectory, string packageName, bool signPackage)
        {
            Pack(sourceDirectory, packageName);
        }

        /// <summary>
        /// Создание пакета
        /// </summary>
        /// <param name="sourceDirectory">Путь исходных файлов</param>
        /// <param name="packageName">Имя файла пакета</param>
        public void Pack(string sourceDirectory, string packageName, string contentType, bool signPackage)
        {
            Pack(sourceDirectory, packageName, signPackage);
        }

        public void Pack(string sourceDirectory, string packageName)
        {
            m_pgpWriter = new TElPGPWriter();
            m_pgpWriter.Compress = true;
            m_pgpWriter.CompressionAlgorithm = 2;
            m_pgpWriter.CompressionLevel = 9;
            m_pgpWriter.SigningKeys = r_secKeyring;
            m_pgpWriter.SignBufferingMethod = TSBPGPSignBufferingMethod.sbmTempFiles;

            var fileList = new TElStringList();
            var sourceStreams = new ArrayList();

            var rootDirectory = new DirectoryInfo(sourceDirectory);
            try
            {
                // GetFiles returns only top-level files, so subfolders are not packed. An empty
                // folder gives empty lists.
                foreach (var fileInfo in rootDirectory.GetFiles())
                {
                    // fileList and sourceStreams stay index-aligned, with path i matching stream
                    // i.
                    fileList.Add(fileInfo.FullName);
                    // All source files stay open until signing finishes or fails.
                    sourceStreams.Add(new FileStream(fileInfo.FullName, FileMode.Open));
                }
                // FileMode.Create overwrites an existing package. If signing fails, the partly
                // written file is left in place.
                using (var targetStream = new FileStream(packageName, FileMode.Create))
                {
                    m_pgpWriter.SignFiles(fileList, sourceStreams, packageName, targetStream);

                    targetStream.Close();
                    targetStream.Dispose();
                }
            }
            finally
            {
                // Runs even when opening a later file or signing throws, so every stream opened so
                // far is closed.
                foreach (FileStream curr in sourceStreams)
                {
                    curr.Close();
                    curr.Dispose();
                }

                sourceStreams.Clear();
                fileList.Clear();

                m_pgpWriter.Dispose();
            }
        }

        /// <summary>
        /// Распаковка пакета
        /// </summary>
        /// <param name="packageName">Имя файла пакета</param>
        /// <param name="outputDirectory">Каталог, в который распространять файлы</param>
        public void Unpack(string packageName, string outputDirectory, bool verifySign)
        {
            Unpack(packageName, outputDirectory);
        }

        public string Unpack(string packageName, bool verifySign)
        {
            var fromName = Path.GetFileName(packageName);
            if (fromName == null)
                throw new NullReferenceException();
            // For example, with process id 4120, "C:\pkg\boot.fwf" unpacks into
            // "%TEMP%\Unpack\4120\boot.fwf\", a folder named with the extension.
            var tmpDir = Path.Combine(Path.GetTempPath(), "Unpack", Process.GetCurrentProcess().Id.ToString(), fromName);
            // The folder is wiped first so that files from an earlier unpack of the same name do
            // not mix in.
            if (Directory.Exists(tmpDir))
                Directory.Delete(tmpDir, true);
            Directory.CreateDirectory(tmpDir);
            Unpack(packageName, tmpDir, verifySign);
            return tmpDir;
        }

        public void Unpack(string packageName, string outputDirectory)
        {
            // Resets all per-call state, because the handlers and SignaturesValid read these
            // fields.
            m_tmpDescDir = outputDirectory;
            r_createdFiles.Clear();
            m_signaturesSeen = false;
            m_signaturesFailed = false;
            m_pgpReader = new TElPGPReader();
            m_pgpReader.OnCreateOutputStream += PGPReader_OnCreateOutputStream;
            m_pgpReader.OnSignatures += PGPReader_OnSignatures;
            m_pgpReader.VerifyingKeys = Keyring;

            var sourceStream = new FileStream(packageName, FileMode.Open, FileAccess.Read);
            try
            {
                // Both handlers run during this call, writing files and setting the flags.
                m_pgpReader.DecryptAndVerify(sourceStream, 0);
            }
            catch
            {
                // A package that cannot be read keeps none of the files written before the failure.
                DeleteCreatedFiles();
                throw;
            }
            finally
            {
                sourceStream.Close();
                sourceStream.Dispose();
                sourceStream = null;

                // The handlers are unhooked and the reader disposed whether or not reading
                // succeeded.
                m_pgpReader.OnCreateOutputStream -= PGPReader_OnCreateOutputStream;
                m_pgpReader.OnSignatures -= PGPReader_OnSignatures;

                m_pgpReader.Dispose();
                m_pgpReader = null;
            }

            // Checked only after reading finishes, so files already written are removed when no
            // valid signature was seen. The caller then gets an InvalidDataException.
            if (!SignaturesValid())
            {
                DeleteCreatedFiles();
                throw new InvalidDataException("Package signature is missing or invalid.");
            }
            // Success keeps the files and empties the list, so it only ever holds files from an
            // unpack still in progress.
            r_createdFiles.Clear();
        }

        /// <summary>
        /// Runs the same read and signature check as Unpack, but with no output-stream handler
        /// attached, so nothing is recorded in r_createdFiles. It throws on a read failure or on
        /// missing or invalid signatures.
        /// </summary>
        public void ValidateFileFormat(string packageName)
        {
            m_signaturesSeen = false;
            m_signaturesFailed = false;
            m_pgpReader = new TElPGPReader();
            m_pgpReader.OnSignatures += PGPReader_OnSignatures;
            m_pgpReader.VerifyingKeys = Keyring;
            using (FileStream stream = new FileStream(packageName, FileMode.Open, FileAccess.Read))
            {
                m_pgpReader.DecryptAndVerify(stream, 0);
                stream.Close();
            }
            m_pgpReader.OnSignatures -= PGPReader_OnSignatures;
            m_pgpReader.Dispose();

            if (!SignaturesValid())
                throw new InvalidDataException("Package signature is missing or invalid.");
        }

        #endregion
    }
}

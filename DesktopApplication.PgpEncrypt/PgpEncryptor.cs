/*
 * Wraps PgpPackage to unpack and pack firmware packages, reporting exceptions from Unpack and Pack
 * as null or false. Unpacking writes either into a temp folder named by the Base64 MD5 of the
 * package's file name or into a folder named after the package under a caller's directory. Packing
 * signs the top-level files of a folder into a ".fwf" file. Each call builds its own PgpPackage,
 * so calls share no instance state.
 */
using System.IO;

namespace DesktopApplication.PgpEncrypt
{
    public static class PgpEncryptor
    {
        public static string UnpackFirmware(string filePath)
        {
            var package = new PgpPackage();
            var passwordEncrypt = new PasswordEncrypt();
            // The extension is dropped before hashing, so "boot.fwf" and "boot.bin" map to the
            // same temp folder.
            var hash = passwordEncrypt.Encrypt(Path.GetFileNameWithoutExtension(filePath));
            var tmpPath = Path.Combine(Path.GetTempPath(), hash);
            // The paths are only computed above, so a missing package returns null before any
            // folder is created.
            if (!File.Exists(filePath))
                return null;
            // An existing folder is reused; files from an earlier run stay unless the package
            // holds files with the same names.
            if (!Directory.Exists(tmpPath))
                Directory.CreateDirectory(tmpPath);
            try
            {
                package.Unpack(filePath, tmpPath);
            }
            catch
            {
                // PgpPackage.Unpack deletes the files it wrote before rethrowing, but the folder
                // created above stays.
                return null;
            }
            return tmpPath;
        }

        public static string UnpackFirmware(string filePath, string unpackDirectory)
        {
            var package = new PgpPackage();
            var directory = Path.GetFileNameWithoutExtension(filePath);
            // For example, "C:\fw\boot.fwf" with unpackDirectory "D:\out" unpacks into
            // "D:\out\boot".
            var dir = Path.Combine(unpackDirectory, directory);

            if (!File.Exists(filePath))
                return null;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            try
            {
                package.Unpack(filePath, dir);
            }
            catch
            {
                return null;
            }
            return dir;
        }

        public static bool PackFirmware(string sourceDirectory, string packDirectory)
        {
            var package = new PgpPackage();

            // Requires the source folder and the parent folder of packDirectory to exist.
            if (!Directory.Exists(sourceDirectory) || !Directory.Exists(Path.GetDirectoryName(packDirectory)))
                return false;

            // The name comes from the last path segment, so "C:\src\boot" gives "boot.fwf". A
            // trailing separator gives an empty name and therefore ".fwf".
            var outputFile = Path.GetFileName(sourceDirectory) + ".fwf";
            var outputFileLocate = Path.Combine(packDirectory, outputFile);

            try
            {
                package.Pack(sourceDirectory, outputFileLocate);

                // Success is judged only by the package file existing after Pack returns.
                if (File.Exists(outputFileLocate))
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as the two-argument overload, but the caller chooses the package name and receives
        /// the full path instead of a flag.
        /// </summary>
        public static string PackFirmware(string filename, string sourceDirectory, string packDirectory)
        {
            var package = new PgpPackage();

            if (!Directory.Exists(sourceDirectory) || !Directory.Exists(Path.GetDirectoryName(packDirectory)))
                return null;

            var outputFile = filename + ".fwf";
            var outputFileLocate = Path.Combine(packDirectory, outputFile);

            try
            {
                package.Pack(sourceDirectory, outputFileLocate);

                if (File.Exists(outputFileLocate))
                    return outputFileLocate;
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }
    }
}

using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using SBPGPKeys;
using SBUtils;

namespace DesktopApplication.PgpEncrypt
{
    /// <summary>
    /// Loads the key pair once per process; every PgpPackage shares the static Keyring. The public
    /// key is embedded; the secret key is read from the file that appSettings SecretKeyPath names.
    /// </summary>
    public abstract class PgpInitBase
    {
        protected const string PUBLIC_KEY_NAME =
            @"DesktopApplication.PgpEncrypt.public.pgp";

        /// <summary>
        /// The appSettings key of the secret key file, rooted or under the application's folder.
        /// The secret key is not carried inside this assembly.
        /// </summary>
        protected const string SECRET_KEY_NAME =
            @"SecretKeyPath";

        protected static TElPGPKeyring Keyring;

        /// <summary>
        /// Runs before any derived instance exists, so the license is set before any SecureBlackbox
        /// object is created.
        /// </summary>
        static PgpInitBase()
        {
            const string key = "<SECUREBLACKBOX_LICENSE_KEY>";

            __Global.SetLicenseKey(key);
            Keyring = new TElPGPKeyring();

            var asm = Assembly.GetExecutingAssembly();
            var secretKeyPath = ConfigurationManager.AppSettings[SECRET_KEY_NAME];
            if (!string.IsNullOrEmpty(secretKeyPath))
                secretKeyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, secretKeyPath);
            using (Stream pubStm = asm.GetManifestResourceStream(PUBLIC_KEY_NAME),
                                  secStm = File.Exists(secretKeyPath) ? File.OpenRead(secretKeyPath) : null)
            {
                // The public key resource must be present under this exact manifest name. Without a
                // secret key file the keyring only verifies packages.
                Keyring.Load(pubStm, secStm, true);
            }
        }

    }
}

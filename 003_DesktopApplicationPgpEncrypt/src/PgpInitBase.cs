using System.IO;
using System.Reflection;
using SBPGPKeys;
using SBUtils;

namespace DesktopApplication.PgpEncrypt
{
    /// <summary>
    /// Loads the embedded key pair once per process; every PgpPackage shares the static Keyring.
    /// </summary>
    public abstract class PgpInitBase
    {
        protected const string PUBLIC_KEY_NAME =
            @"DesktopApplication.PgpEncrypt.public.pgp";

        protected const string SECRET_KEY_NAME =
            @"DesktopApplication.PgpEncrypt.secret.pgp";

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
            using (Stream pubStm = asm.GetManifestResourceStream(PUBLIC_KEY_NAME),
                                  secStm = asm.GetManifestResourceStream(SECRET_KEY_NAME))
            {
                // Both resources must be present under these exact manifest names; otherwise Load
                // gets a null stream.
                Keyring.Load(pubStm, secStm, true);
            }
        }

    }
}

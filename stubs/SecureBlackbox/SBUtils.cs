// Stand-in for SecureBlackbox's SBUtils unit (not served here): the licence call that
// PgpInitBase makes before it creates any other object.
namespace SBUtils
{
    /// <summary>
    /// Library-wide settings.
    /// </summary>
    public static class __Global
    {
        private static string s_licenseKey;

        /// <summary>
        /// Keeps the key it is given; this stand-in checks nothing with it.
        /// </summary>
        public static void SetLicenseKey(string key)
        {
            s_licenseKey = key;
        }
    }
}

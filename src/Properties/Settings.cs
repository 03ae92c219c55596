/*
 * Keeps the user-scoped preferences and account state in one shared, synchronized instance that
 * callers reach through Default. Each property reads and writes a named entry of the
 * ApplicationSettingsBase store, and an entry returns its declared default until it is set. The
 * store keeps user-scoped values per Windows user. Only password is transformed: its setter
 * encrypts the text with DPAPI and stores it as Base64, and its getter reverses both steps, so the
 * raw entry never holds the clear text.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace quadeZa.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes from worker threads and from
        /// the UI thread are serialized. Every caller shares this one object, so a value set in one
        /// place is seen everywhere else.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("en-US")]
        public string SelectedLanguage
        {
            get { return (string)this["SelectedLanguage"]; }
            set { this["SelectedLanguage"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("5")]
        public int checkInterval
        {
            get { return (int)this["checkInterval"]; }
            set { this["checkInterval"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool syncStatus
        {
            get { return (bool)this["syncStatus"]; }
            set { this["syncStatus"] = value; }
        }

        /// <summary>
        /// The image upload test sets this to a value the service refuses, and then expects
        /// HttpUploadHelper.HttpUploadFile to return null.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string key
        {
            get { return (string)this["key"]; }
            set { this["key"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int user_id
        {
            get { return (int)this["user_id"]; }
            set { this["user_id"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int id
        {
            get { return (int)this["id"]; }
            set { this["id"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string password
        {
            // kept encrypted for the Windows user (DPAPI), as the password is needed to sign in again
            get
            {
                var stored = (string)this["password"];
                // Null and empty values pass through unchanged in both directions. Any other
                // stored text must be Base64 of a blob protected by the same Windows user.
                // Otherwise Convert.FromBase64String throws FormatException, or Unprotect throws
                // CryptographicException, for example when the settings file is read under another
                // account.
                return string.IsNullOrEmpty(stored) ? stored : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
            }
            set { this["password"] = string.IsNullOrEmpty(value) ? value : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)); }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string username
        {
            get { return (string)this["username"]; }
            set { this["username"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string latestClipboard
        {
            get { return (string)this["latestClipboard"]; }
            set { this["latestClipboard"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool NotificationStatus
        {
            get { return (bool)this["NotificationStatus"]; }
            set { this["NotificationStatus"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string proxyUrl
        {
            get { return (string)this["proxyUrl"]; }
            set { this["proxyUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string proxyPort
        {
            get { return (string)this["proxyPort"]; }
            set { this["proxyPort"] = value; }
        }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using SmsExcelAddin.Diagnostics;
using SmsExcelAddin.Models;

namespace SmsExcelAddin.Storage
{
    // Persists login credentials and the preferred SmsType across sessions so the user doesn't
    // retype on the next launch. Stored on disk at
    // %APPDATA%\SmsExcelAddin\credentials.dat, with the JSON payload encrypted via Windows
    // DPAPI (CurrentUser scope), so other Windows users cannot decrypt it.
    //
    // Failures are logged and the caller treats them as "no stored credentials".
    public class CredentialStore
    {
        // Not a real secret — just an app-specific salt string passed to DPAPI.
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("SmsExcelAddin.v1.CredentialEntropy");

        private readonly string _filePath;

        /// <summary>
        /// Creating the folder up front means later writes never fail for a missing directory.
        /// </summary>
        public CredentialStore()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SmsExcelAddin");
            Directory.CreateDirectory(dir);
            _filePath = Path.Combine(dir, "credentials.dat");
        }

        public bool HasStoredCredentials()
        {
            return File.Exists(_filePath);
        }

        public void Save(string username, string apiKey)
        {
            try
            {
                // Preserve the existing SmsType if the stored record is for the same user;
                // otherwise fall back to Standard.
                StoredCredentials existing = Load();
                // The username match ignores case, so a change of case alone keeps the stored
                // SmsType.
                SmsType preservedType = (existing != null && string.Equals(existing.Username, username, StringComparison.OrdinalIgnoreCase))
                    ? existing.SmsType
                    : SmsType.Standard;
                var payload = new StoredCredentials
                {
                    Username = username,
                    ApiKey = apiKey,
                    SmsType = preservedType
                };
                WriteToDisk(payload);
                FileLogger.Log("CredentialStore.Save: saved credentials for user " + username);
            }
            catch (Exception ex)
            {
                FileLogger.LogException("CredentialStore.Save failed", ex);
            }
        }

        public void SaveSmsType(string username, SmsType smsType)
        {
            try
            {
                StoredCredentials existing = Load();
                var payload = new StoredCredentials
                {
                    Username = username,
                    ApiKey = existing != null && string.Equals(existing.Username, username, StringComparison.OrdinalIgnoreCase) ? existing.ApiKey : null,
                    SmsType = smsType
                };
                WriteToDisk(payload);
                FileLogger.Log(string.Format("CredentialStore.SaveSmsType: saved SmsType={0} for user {1}", smsType, username));
            }
            catch (Exception ex)
            {
                FileLogger.LogException("CredentialStore.SaveSmsType failed", ex);
            }
        }

        /// <summary>
        /// The whole record is rewritten each time; there is one file holding a single user.
        /// </summary>
        private void WriteToDisk(StoredCredentials payload)
        {
            string json = JsonConvert.SerializeObject(payload);
            byte[] plaintext = System.Text.Encoding.UTF8.GetBytes(json);
            // CurrentUser scope with fixed entropy: only the same Windows account with the same
            // entropy bytes can unprotect it.
            byte[] ciphertext = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_filePath, ciphertext);
        }

        public StoredCredentials Load()
        {
            // A missing file returns null without logging, the same result as a failed read.
            if (!File.Exists(_filePath)) return null;
            try
            {
                byte[] ciphertext = File.ReadAllBytes(_filePath);
                byte[] plaintext = ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.CurrentUser);
                string json = System.Text.Encoding.UTF8.GetString(plaintext);
                // Malformed or empty JSON can also yield null or throw, and both end as no stored
                // credentials.
                return JsonConvert.DeserializeObject<StoredCredentials>(json);
            }
            catch (CryptographicException ex)
            {
                // File corrupted or encrypted under a different user/profile — log and treat
                // as no stored credentials. The next save will overwrite the file.
                FileLogger.LogException("CredentialStore.Load: decrypt failed", ex);
                return null;
            }
            catch (Exception ex)
            {
                FileLogger.LogException("CredentialStore.Load failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Only IOException is swallowed; other errors such as access denied reach the caller.
        /// </summary>
        public void Clear()
        {
            try
            {
                if (File.Exists(_filePath))
                    File.Delete(_filePath);
            }
            catch (IOException)
            {
                // File is briefly locked by another handle. The next
                // Save will overwrite it.
            }
        }
    }

    public class StoredCredentials
    {
        public string Username { get; set; }
        public string ApiKey { get; set; }
        public SmsType SmsType { get; set; }
    }
}

/*
 * Checks CredentialStore: saved credentials come back from a new store instance, the API key never
 * appears as readable UTF-8 in the file on disk, the SMS type is remembered per user name, and
 * Clear removes everything. Each test points XDG_CONFIG_HOME at a temporary folder in the
 * constructor, and Dispose puts the old value back and deletes that folder.
 */
using System;
using System.IO;
using System.Text;
using SmsExcelAddin.Models;
using SmsExcelAddin.Storage;
using Xunit;

namespace SmsExcelAddin.Tests
{
    /// <summary>
    /// Mono puts ApplicationData under XDG_CONFIG_HOME, so each test gets a folder of its own.
    /// </summary>
    public class CredentialStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test also gets a new
        /// GUID folder and sees no file left by another test.
        /// </summary>
        private readonly string _configHome = Path.Combine(Path.GetTempPath(), "SmsExcelAddinTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is null when the variable was not set, and setting it back to null in Dispose
        /// removes the variable again.
        /// </summary>
        private readonly string _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public CredentialStoreTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
            // The recursive delete expects the folder to exist, and it does because every test
            // here saves before it ends.
            Directory.Delete(_configHome, true);
        }

        [Fact]
        public void SavedCredentialsLoadBackAndAreNotStoredInPlain()
        {
            var store = new CredentialStore();
            store.Save("asha", "key-123");

            // The store writes to SmsExcelAddin/credentials.dat under the config home.
            byte[] onDisk = File.ReadAllBytes(Path.Combine(_configHome, "SmsExcelAddin", "credentials.dat"));
            Assert.DoesNotContain("key-123", Encoding.UTF8.GetString(onDisk));
            // A second store instance is used, so the values must come from the file and not from
            // the first instance's memory.
            var loaded = new CredentialStore().Load();
            Assert.Equal("asha", loaded.Username);
            Assert.Equal("key-123", loaded.ApiKey);
            // No SaveSmsType call was made, so Standard is returned, the enum's first value.
            Assert.Equal(SmsType.Standard, loaded.SmsType);
        }

        [Fact]
        public void SmsTypeIsKeptPerUser()
        {
            var store = new CredentialStore();
            store.Save("asha", "key-123");
            store.SaveSmsType("asha", SmsType.Customized);

            var sameUser = store.Load();
            Assert.Equal("key-123", sameUser.ApiKey);
            Assert.Equal(SmsType.Customized, sameUser.SmsType);

            // Saving "ASHA" with a new key keeps Customized, so the per-user match ignores case.
            store.Save("ASHA", "key-456");
            Assert.Equal(SmsType.Customized, store.Load().SmsType);

            // A different user gets Standard back, so the earlier user's type is not carried over
            // to them.
            store.Save("ravi", "key-789");
            Assert.Equal(SmsType.Standard, store.Load().SmsType);
        }

        [Fact]
        public void ClearForgetsTheCredentials()
        {
            var store = new CredentialStore();
            store.Save("asha", "key-123");
            store.Clear();

            Assert.False(store.HasStoredCredentials());
            // After Clear, Load gives null rather than an empty record.
            Assert.Null(store.Load());
        }
    }
}

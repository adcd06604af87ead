/*
 * Signs a user in with a username and API key and reports success through LoginSucceeded. On load
 * it tries an automatic sign-in with saved credentials, and the Sign In button runs the same path
 * with the typed values. A successful response saves the credentials and passes the username, key
 * and credits on, while errors show a dialog only for manual attempts. Every attempt is wrapped by
 * the busy indicator and button lock.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SmsExcelAddin.Api;
using SmsExcelAddin.Diagnostics;
using SmsExcelAddin.Storage;

namespace SmsExcelAddin.Views
{
    public partial class LoginView : UserControl
    {
        private readonly SmsLoginApiClient _api;
        private readonly CredentialStore _store;

        /// <summary>
        /// Carries the username, the API key and the credits string from the login response, in
        /// that order.
        /// </summary>
        public event Action<string, string, string> LoginSucceeded;

        public LoginView(SmsLoginApiClient api, CredentialStore store)
        {
            InitializeComponent();

            _api = api;
            _store = store;

            Loaded += LoginView_Loaded;
        }

        /// <summary>
        /// Auto-login runs only when stored credentials exist with both a username and a key; the
        /// username is shown in the box, but the key is not put into the password field.
        /// </summary>
        private async void LoginView_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_store.HasStoredCredentials())
            {
                return;
            }

            var stored = _store.Load();
            if (stored == null || string.IsNullOrEmpty(stored.Username) || string.IsNullOrEmpty(stored.ApiKey))
            {
                return;
            }

            UsernameBox.Text = stored.Username;
            await AttemptLoginAsync(stored.Username, stored.ApiKey, isAutoLogin: true);
        }

        /// <summary>
        /// Both fields are trimmed; a missing value stops here with a status message and no API
        /// call.
        /// </summary>
        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            string username = UsernameBox.Text?.Trim();
            string apiKey = ApiKeyBox.Password?.Trim();

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(apiKey))
            {
                StatusText.Text = "Please enter both a username and an API key.";
                return;
            }

            await AttemptLoginAsync(username, apiKey, isAutoLogin: false);
        }

        /// <summary>
        /// A failed auto-login stays quiet: no dialog is shown, and an error response clears the
        /// status instead of showing it. Credentials are saved only after a non-error response,
        /// before LoginSucceeded fires. The finally block re-enables the button on every path,
        /// including the early return.
        /// </summary>
        private async Task AttemptLoginAsync(string username, string apiKey, bool isAutoLogin)
        {
            SetBusy(true);
            StatusText.Text = string.Empty;

            try
            {
                var response = await _api.LoginAsync(username, apiKey);

                FileLogger.Log($"LoginView: login attempt for '{username}' (auto={isAutoLogin}) -> Error='{response.Error}' Credits='{response.Credits}'");

                if (response.IsError)
                {
                    if (!isAutoLogin)
                    {
                        MessageBox.Show(response.Error, "Sign in failed",
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                        StatusText.Text = response.Error;
                    }
                    else
                    {
                        StatusText.Text = string.Empty;
                    }

                    return;
                }

                _store.Save(username, apiKey);
                LoginSucceeded?.Invoke(username, apiKey, response.Credits);
            }
            catch (SmsLoginApiException ex)
            {
                // Known API failures show their own message, while other exceptions below get a
                // generic status that points to the log file.
                FileLogger.LogException("LoginView: login failed", ex);

                if (!isAutoLogin)
                {
                    MessageBox.Show(ex.Message, "Sign in failed",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                }

                StatusText.Text = ex.Message;
            }
            catch (Exception ex)
            {
                FileLogger.LogException("LoginView: unexpected error during login", ex);

                if (!isAutoLogin)
                {
                    MessageBox.Show("An unexpected error occurred: " + ex.Message, "Sign in failed",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                }

                StatusText.Text = "An unexpected error occurred. See %APPDATA%\\SmsExcelAddin\\log.txt for details.";
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            BusyText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            SignInButton.IsEnabled = !busy;
        }
    }
}

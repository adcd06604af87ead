/*
 * Hosts the add-in's task pane. It swaps one of five child views into ContentHost and, after a
 * successful login, keeps the username, API key, sender IDs, templates and SMS type that those
 * views share. Login feeds the credentials into a load of sender IDs and templates, which are
 * pushed into the home and list views. A send starts from the home view's preview request and
 * passes through input checks, a read of the active sheet's rows, a preview of the first row, a
 * fresh login to confirm credentials and credits, and a confirmation. It then sends row by row and
 * ends with a credit refresh, a desktop notice and a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using SmsExcelAddin.Api;
using SmsExcelAddin.Diagnostics;
using SmsExcelAddin.Models;
using SmsExcelAddin.Services;
using SmsExcelAddin.Sheets;
using SmsExcelAddin.Storage;

namespace SmsExcelAddin.Views
{
    public partial class MainPaneView : UserControl
    {
        /// <summary>
        /// Caption for most of this pane's warning boxes and for the completion notification.
        /// </summary>
        internal const string AppDisplayName = "Send SMS Excel Addon";

        /// <summary>
        /// The login view receives these same instances, so it and this pane share one client and
        /// one store.
        /// </summary>
        private readonly SmsLoginApiClient _api = new SmsLoginApiClient();
        private readonly CredentialStore _store = new CredentialStore();
        /// <summary>
        /// Created in the constructor because a field initializer cannot reference the _api and
        /// _store instance fields.
        /// </summary>
        private readonly LoginView _loginView;
        private readonly HomeView _homeView = new HomeView();
        private readonly TemplateListView _templateListView = new TemplateListView();
        private readonly SenderIdListView _senderIdListView = new SenderIdListView();
        private readonly SettingsView _settingsView = new SettingsView();

        /// <summary>
        /// Set only by a successful login and cleared to null by logout; every API call in this
        /// pane passes these two values.
        /// </summary>
        private string _username;
        private string _apiKey;
        /// <summary>
        /// Last lists loaded from the API. They are replaced rather than changed in place, so the
        /// views must be handed the new list through their setters each time.
        /// </summary>
        private List<TemplateInfo> _templates = new List<TemplateInfo>();
        private List<SenderIdInfo> _senderIds = new List<SenderIdInfo>();
        /// <summary>
        /// Restored per user at login and changed from Settings; it decides what the home and
        /// settings views show.
        /// </summary>
        private SmsType _smsType = SmsType.Standard;

        /// <summary>
        /// Each value only chooses which child view ShowTab places in ContentHost.
        /// </summary>
        private enum Tab { Login, Home, TemplateList, SenderIdList, Settings }

        public MainPaneView()
        {
            InitializeComponent();

            _loginView = new LoginView(_api, _store);
            _loginView.LoginSucceeded += LoginView_LoginSucceeded;
            _homeView.PreviewRequested += HomeView_PreviewRequested;
            _templateListView.TemplateActivated += TemplateListView_TemplateActivated;
            _settingsView.SmsTypeChanged += SettingsView_SmsTypeChanged;

            // The pane starts at login, and with the nav bar collapsed no other tab is reachable
            // until LoginSucceeded fires.
            ShowTab(Tab.Login);
        }

        /// <summary>
        /// Home re-reads the active sheet's headers on every visit, so the mobile column list
        /// follows whichever sheet is active. Settings re-syncs its combo from _smsType before it
        /// is shown.
        /// </summary>
        private void ShowTab(Tab tab)
        {
            // The login screen hides the navigation bar.
            switch (tab)
            {
                case Tab.Login:
                    NavBar.Visibility = Visibility.Collapsed;
                    ContentHost.Content = _loginView;
                    break;
                case Tab.Home:
                    NavBar.Visibility = Visibility.Visible;
                    RefreshMobileColumnOptions();
                    ContentHost.Content = _homeView;
                    break;
                case Tab.TemplateList:
                    NavBar.Visibility = Visibility.Visible;
                    ContentHost.Content = _templateListView;
                    break;
                case Tab.SenderIdList:
                    NavBar.Visibility = Visibility.Visible;
                    ContentHost.Content = _senderIdListView;
                    break;
                case Tab.Settings:
                    NavBar.Visibility = Visibility.Visible;
                    _settingsView.SetSmsType(_smsType);
                    ContentHost.Content = _settingsView;
                    break;
            }
        }

        // ---------- Login ----------

        private async void LoginView_LoginSucceeded(string username, string apiKey, string credits)
        {
            // The credentials are stored first because the sender ID and template load below reads
            // _username and _apiKey.
            _username = username;
            _apiKey = apiKey;
            UsernameText.Text = username;
            CreditsText.Text = FormatCredits(credits);

            // The saved SMS type is reused only when it belongs to the same user, compared
            // ignoring case, so "user1" and "USER1" match. A missing record or another user's
            // record falls back to Standard.
            var stored = _store.Load();
            _smsType = stored != null && string.Equals(stored.Username, username, StringComparison.OrdinalIgnoreCase)
                ? stored.SmsType
                : SmsType.Standard;
            _homeView.SetSmsType(_smsType);

            // Home is shown before the lists arrive; its pickers fill in once the awaited load
            // completes.
            ShowTab(Tab.Home);
            await LoadSenderIdsAndTemplatesAsync();
        }

        /// <summary>
        /// Clears the stored credentials and resets every list to a new empty one. The empty lists
        /// are pushed into the views so nothing from the previous account stays visible after the
        /// next login.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            _store.Clear();
            _username = null;
            _apiKey = null;
            _templates = new List<TemplateInfo>();
            _senderIds = new List<SenderIdInfo>();
            _homeView.SetTemplates(_templates);
            _homeView.SetSenderIds(_senderIds);
            _templateListView.SetTemplates(_templates);
            _senderIdListView.SetSenderIds(_senderIds);
            // The typed message is wiped too, so the next user does not start with it.
            _homeView.MessageText = string.Empty;
            ContentHost.Content = null;

            ShowTab(Tab.Login);
        }

        private void HomeNavButton_Click(object sender, RoutedEventArgs e) => ShowTab(Tab.Home);
        private void TemplateListNavButton_Click(object sender, RoutedEventArgs e) => ShowTab(Tab.TemplateList);
        private void SenderIdListNavButton_Click(object sender, RoutedEventArgs e) => ShowTab(Tab.SenderIdList);
        private void SettingsNavButton_Click(object sender, RoutedEventArgs e) => ShowTab(Tab.Settings);

        // ---------- Settings ----------

        private void SettingsView_SmsTypeChanged(SmsType type)
        {
            // The choice is saved under the current username so that user's next login restores
            // it, and it is mirrored into the home view at once.
            _smsType = type;
            _store.SaveSmsType(_username, type);
            _homeView.SetSmsType(type);
        }

        /// <summary>
        /// Switches to Home first, which refreshes the mobile column list, then selects the
        /// activated template there by its ID.
        /// </summary>
        private void TemplateListView_TemplateActivated(TemplateInfo template)
        {
            ShowTab(Tab.Home);
            _homeView.SelectTemplateById(template.TemplateId);
        }

        /// <summary>
        /// Sender IDs and templates load in separate try blocks, so a failure in one still lets the
        /// other load. On failure the field keeps its previous list because the assignment never
        /// runs, and the user gets a warning box.
        /// </summary>
        private async Task LoadSenderIdsAndTemplatesAsync()
        {
            try
            {
                _senderIds = await _api.GetSenderIdsAsync(_username, _apiKey);
                FileLogger.Log($"Loaded {_senderIds.Count} sender IDs for {_username}");
                _senderIdListView.SetSenderIds(_senderIds);
                _homeView.SetSenderIds(_senderIds);
            }
            catch (Exception ex)
            {
                FileLogger.LogException("LoadSenderIdsAndTemplatesAsync: sender IDs failed", ex);
                MessageBox.Show("Could not load sender IDs: " + ex.Message, AppDisplayName,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            try
            {
                _templates = await _api.GetTemplatesAsync(_username, _apiKey);
                FileLogger.Log($"Loaded {_templates.Count} templates for {_username}");
                _templateListView.SetTemplates(_templates);
                _homeView.SetTemplates(_templates);
            }
            catch (Exception ex)
            {
                FileLogger.LogException("LoadSenderIdsAndTemplatesAsync: templates failed", ex);
                MessageBox.Show("Could not load templates: " + ex.Message, AppDisplayName,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ---------- Home / send ----------

        private void RefreshMobileColumnOptions()
        {
            // Reads the active sheet's header names for the mobile column picker. When the
            // worksheet service throws InvalidOperationException, the picker is emptied instead of
            // failing the tab switch.
            try
            {
                var service = new ExcelWorksheetService(Globals.ThisAddIn.Application);
                var headers = service.GetActiveSheetHeaders();
                _homeView.SetMobileColumnOptions(headers);
            }
            catch (InvalidOperationException)
            {
                _homeView.SetMobileColumnOptions(new List<string>());
            }
        }

        private async void HomeView_PreviewRequested(object sender, EventArgs e)
        {
            // The event handler has to be async void to await; the real work sits in a
            // Task-returning method.
            await ShowPreviewAsync();
        }

        /// <summary>
        /// Each check below shows a warning and returns before anything is sent, in this order: a
        /// template in Standard mode, then mobile column, sender ID, message text, schedule and
        /// finally the sheet rows.
        /// </summary>
        private async Task ShowPreviewAsync()
        {
            if (_homeView.IsStandardModeMissingTemplate)
            {
                MessageBox.Show("Standard version builds the message from a saved Template's columns. " +
                    "Pick a Template above, or switch SMS Type to Customized version under Settings " +
                    "to type a message freely.",
                    AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Values are read once here and passed down, so the batch uses what was checked and
            // previewed even if the home view changes during the awaits.
            var senderId = _homeView.EffectiveSenderId;
            var mobileColumn = _homeView.SelectedMobileColumn;
            var messageTemplate = _homeView.MessageText;
            var templateId = _homeView.EffectiveTemplateId;

            if (string.IsNullOrWhiteSpace(mobileColumn))
            {
                MessageBox.Show("Please choose a Mobile Number Column.", AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(senderId))
            {
                MessageBox.Show("Please choose a Sender ID.", AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(messageTemplate))
            {
                MessageBox.Show("Please enter a message.", AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Stays null for an immediate send. It is set only when scheduling is on and the
            // chosen time passes both checks.
            string schedule = null;
            if (_homeView.IsScheduleEnabled)
            {
                var scheduledAt = _homeView.ScheduledDateTime;
                if (!scheduledAt.HasValue)
                {
                    MessageBox.Show("Please choose a date and time to schedule for.", AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Compared with local DateTime.Now, so a time equal to now is rejected as well.
                if (scheduledAt.Value <= DateTime.Now)
                {
                    MessageBox.Show("The scheduled date/time must be in the future.", AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The parameter text comes from the home view. Its presence adds the schedule note
                // to the confirmation, and it is passed unchanged to every send.
                schedule = _homeView.ScheduleParameter;
            }

            // The sheet is read only after the form checks pass. The message of a service
            // InvalidOperationException is shown to the user as is.
            var rows = new List<RowData>();
            try
            {
                var service = new ExcelWorksheetService(Globals.ThisAddIn.Application);
                rows = service.GetDataRows();
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (rows.Count == 0)
            {
                MessageBox.Show("No data rows found below the header row on the active sheet.", AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only the first data row is previewed. Its mobile is normalized and its message
            // substituted the same way the batch later does for every row.
            var previewRow = rows[0];
            var previewMobile = MobileNumberNormalizer.Normalize(previewRow.GetValue(mobileColumn));
            var previewMessage = MessageTemplateEngine.Substitute(messageTemplate, previewRow);

            var dialog = new PreviewDialog(previewMobile, previewRow.RowNumber, previewMessage);
            // Excel is a Win32 host, so the dialog is owned through its window handle.
            new WindowInteropHelper(dialog).Owner = new IntPtr(Globals.ThisAddIn.Application.Hwnd);

            dialog.ShowDialog();
            // Closing the dialog without a button leaves ProceedToSend at its default of false,
            // which is treated like Edit.
            if (!dialog.ProceedToSend)
            {
                return;
            }

            // Credentials are checked again with a fresh login right before sending, and its
            // Credits value feeds the confirmation text.
            _homeView.SetBusy(true);
            _homeView.SetRowCountText("Validating credentials...");
            SmsLoginApiResponse verified;
            try
            {
                verified = await _api.LoginAsync(_username, _apiKey);
            }
            catch (SmsLoginApiException apiEx)
            {
                FileLogger.LogException("ShowPreviewAsync: credential re-validation failed", apiEx);
                // Every exit after SetBusy(true) clears the busy state and status text before
                // returning.
                _homeView.SetBusy(false);
                _homeView.SetRowCountText(string.Empty);
                MessageBox.Show(apiEx.Message, AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (verified.IsError)
            {
                _homeView.SetBusy(false);
                _homeView.SetRowCountText(string.Empty);
                MessageBox.Show(verified.Error, "Sign in check failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            _homeView.SetBusy(false);
            _homeView.SetRowCountText(string.Empty);
            // Adds the scheduled time, formatted as day, short month name, year and 24-hour time,
            // only when a schedule was set.
            var scheduleNote = schedule != null ? $"\n\nScheduled for: {_homeView.ScheduledDateTime:dd MMM yyyy HH:mm}" : string.Empty;
            // Example: 40 rows and 500 credits reads "Ready to send 40 messages using 500 credits
            // available". The row count includes rows whose mobile cell may turn out to be empty.
            var confirm = MessageBox.Show(
                $"Ready to send {rows.Count} messages using {verified.Credits} credits available - proceed?{scheduleNote}",
                "Confirm bulk send",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            await RunBatchAsync(rows, mobileColumn, senderId, templateId, messageTemplate, schedule);
        }

        /// <summary>
        /// Sends one message per row in sheet order and records each outcome in the log. Empty
        /// mobiles, API error responses and SmsLoginApiException count as row failures and the loop
        /// moves on. "Invalid Credentials", or declining to continue after the first campaign ID,
        /// stops the loop.
        /// </summary>
        private async Task RunBatchAsync(List<RowData> rows, string mobileColumn, string senderId, string templateId, string messageTemplate, string schedule)
        {
            _homeView.SetBusy(true);
            var log = new List<SendLogEntry>();
            var aborted = false;
            var stoppedByUser = false;
            // Null until the first successful response that carries a campaign ID. From then on it
            // is passed with every send, so later messages join that campaign.
            string campaignId = null;

            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                _homeView.SetRowCountText($"Sending {i + 1} of {rows.Count}...");

                var mobile = MobileNumberNormalizer.Normalize(row.GetValue(mobileColumn));
                // Rows with no usable number are skipped without an API call but are still logged
                // as failures.
                if (string.IsNullOrWhiteSpace(mobile))
                {
                    log.Add(SendLogEntry.Fail(row.RowNumber, mobile, "Missing mobile number in the selected column."));
                    continue;
                }

                var message = MessageTemplateEngine.Substitute(messageTemplate, row);
                try
                {
                    var response = await _api.SendSmsAsync(_username, _apiKey, mobile, senderId, message, templateId, campaignId, schedule);
                    FileLogger.Log($"Send row {row.RowNumber} ({mobile}) -> Error='{response.Error}' campid='{response.CampaignId}'");

                    if (response.IsError)
                    {
                        log.Add(SendLogEntry.Fail(row.RowNumber, mobile, response.Error));
                        // This error ends the whole batch and is matched ignoring case; any other
                        // error fails only the current row.
                        if (string.Equals(response.Error, "Invalid Credentials", StringComparison.OrdinalIgnoreCase))
                        {
                            aborted = true;
                            // Example: failing at i = 4 of 10 rows reports "5 of 10 rows were
                            // attempted".
                            MessageBox.Show(
                                "Invalid Credentials - the send batch has been stopped. " +
                                $"{i + 1} of {rows.Count} rows were attempted.",
                                AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Error);
                            break;
                        }
                        continue;
                    }

                    log.Add(SendLogEntry.Ok(row.RowNumber, mobile, response.CampaignId));

                    // Only the first success that carries a campaign ID asks this question.
                    // Example: with 10 rows and the first success at i = 0, remaining is 9 and the
                    // user is asked once. A success on the last row leaves remaining at 0 and asks
                    // nothing.
                    if (campaignId == null && !string.IsNullOrEmpty(response.CampaignId))
                    {
                        campaignId = response.CampaignId;
                        var remaining = rows.Count - (i + 1);
                        if (remaining > 0)
                        {
                            // The status text is cleared while the question is open.
                            _homeView.SetRowCountText(string.Empty);
                            var continueResult = MessageBox.Show(
                                $"First message sent successfully (Campaign ID: {campaignId}).\n\n" +
                                $"Continue sending the remaining {remaining} message(s) as part of this campaign?",
                                "Continue campaign?",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question);
                            if (continueResult != MessageBoxResult.Yes)
                            {
                                stoppedByUser = true;
                                break;
                            }
                        }
                    }
                }
                catch (SmsLoginApiException ex)
                {
                    FileLogger.LogException($"Send row {row.RowNumber} ({mobile}) failed", ex);
                    log.Add(SendLogEntry.Fail(row.RowNumber, mobile, ex.Message));
                }

                // A 200 ms pause separates consecutive sends and is skipped after the last row.
                if (i < rows.Count - 1 && !aborted && !stoppedByUser)
                {
                    await Task.Delay(200);
                }
            }

            // Busy state is cleared before the credit refresh and the summary, so the pane is
            // usable while they show.
            _homeView.SetBusy(false);
            _homeView.SetRowCountText(string.Empty);

            // Refresh credits display from a fresh login response.
            await RefreshCreditsAsync();

            // Only logged rows are counted, so rows never reached after a stop appear in neither
            // total.
            var sentOk = log.Count(l => l.Success);
            var sentFailed = log.Count(l => !l.Success);
            DesktopNotifier.Show(AppDisplayName, $"Campaign complete - {sentOk} sent, {sentFailed} failed.", 6000);

            ShowSummary(log, aborted, stoppedByUser, campaignId);
        }

        /// <summary>
        /// Reuses the login call to read the current balance. An error response leaves the credits
        /// text unchanged, just as a thrown API exception does.
        /// </summary>
        private async Task RefreshCreditsAsync()
        {
            try
            {
                var response = await _api.LoginAsync(_username, _apiKey);
                if (!response.IsError)
                {
                    CreditsText.Text = FormatCredits(response.Credits);
                }
            }
            catch (SmsLoginApiException)
            {
                // Non-critical - leave the existing value in place.
            }
        }

        /// <summary>
        /// Builds the final report from the log. Failures are listed up to 15, so with 20 failures
        /// the first 15 appear, followed by "... and 5 more.". The icon is a warning whenever any
        /// row failed.
        /// </summary>
        private static void ShowSummary(List<SendLogEntry> log, bool aborted, bool stoppedByUser, string campaignId)
        {
            var sentOk = log.Count(l => l.Success);
            var sentFailed = log.Count(l => !l.Success);

            var summary = new StringBuilder();
            summary.AppendLine($"Sent successfully: {sentOk}");
            summary.AppendLine($"Failed: {sentFailed}");
            if (!string.IsNullOrEmpty(campaignId))
            {
                summary.AppendLine("Campaign ID: " + campaignId);
            }
            if (aborted)
            {
                summary.AppendLine("(Batch stopped early due to Invalid Credentials.)");
            }
            if (stoppedByUser)
            {
                summary.AppendLine("(Stopped at your request after the first message.)");
            }

            if (sentFailed > 0)
            {
                summary.AppendLine();
                summary.AppendLine("Failures:");
                foreach (var failure in log.Where(l => !l.Success).Take(15))
                {
                    summary.AppendLine($"  Row {failure.RowNumber} ({failure.Mobile}): {failure.ErrorMessage}");
                }
                if (sentFailed > 15)
                {
                    summary.AppendLine($"  ... and {sentFailed - 15} more.");
                }
            }

            MessageBox.Show(
                summary.ToString(),
                "Send complete",
                MessageBoxButton.OK,
                sentFailed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Null or empty credits show as "0 credits", and "120" shows as "120 credits".
        /// </summary>
        private static string FormatCredits(string credits)
        {
            return string.IsNullOrEmpty(credits) ? "0 credits" : $"{credits} credits";
        }
    }
}

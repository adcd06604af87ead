/*
 * Drives the send form: it fills the template, sender ID and mobile column pickers and builds the
 * outgoing message text. In Standard mode the selected template's message is split on ##name## or
 * {#name#} tokens into an ordered list of literal strings and blank slots. Each blank is shown as
 * either a column picker or a typed-text box, and every change re-joins the list into a cached
 * message. In other modes the message comes straight from the editable text box. Header changes
 * flow through SetMobileColumnOptions into the blanks, every message change ends in
 * UpdateCharCount, and Preview clicks are raised as PreviewRequested for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text;
using System.Text.RegularExpressions;
using SmsExcelAddin.Controls;
using SmsExcelAddin.Models;
using SmsExcelAddin.Services;

namespace SmsExcelAddin.Views
{
    public partial class HomeView : UserControl
    {
        // Special combo option text for typing a one-off blank value.
        private const string CustomTextOption = "Custom Text";

        /// <summary>
        /// Raised with empty args when the Preview button is clicked; the subscriber decides what
        /// happens next.
        /// </summary>
        public event EventHandler PreviewRequested;

        /// <summary>
        /// Current sheet column names; blank options and token-to-column matching both read this
        /// list.
        /// </summary>
        private List<string> _headers = new List<string>();
        /// <summary>
        /// Starts as Standard, so MessageText reads the initially empty cache until SetSmsType
        /// changes the mode.
        /// </summary>
        private SmsType _smsType = SmsType.Standard;

        // Standard mode message construction
        private readonly List<object> _standardSegments = new List<object>();
        /// <summary>
        /// Joined text of the segments list, whose items are each either a literal string or a
        /// BlankSlot in template order; it is rewritten only by RecomputeStandardMessage and
        /// ShowStandardPlaceholder.
        /// </summary>
        private string _standardMessageCache = string.Empty;

        /// <summary>
        /// Matches either ##name## or {#name#}, lazily so the shortest name wins: 'Hi ##Name##, due
        /// ##Amt##' yields two tokens, not one spanning both. Group 1 holds the name for the ##
        /// form and group 2 for the {# #} form.
        /// </summary>
        private static readonly Regex TokenPattern =
            new Regex(@"##(.+?)##|\{#(.+?)#\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Splits literal text into alternating runs of non-space and whitespace, so each word and
        /// each space run becomes its own TextBlock in the panel.
        /// </summary>
        private static readonly Regex WordSplitPattern =
            new Regex(@"\S+|\s+", RegexOptions.Compiled);

        /// <summary>
        /// One template token in Standard mode: the picker and the custom text row are alternatives
        /// inside ContainerPanel, and IsCustom says which one feeds the message.
        /// </summary>
        private class BlankSlot
        {
            public string TokenName;
            public SearchableComboBox Combo;
            public TextBox CustomBox;
            public StackPanel CustomRow;
            public UIElement ContainerPanel;
            public bool IsCustom;
        }

        /// <summary>
        /// The schedule pickers start at today 00:00; hours and minutes are two-digit strings,
        /// which ScheduledDateTime parses back into numbers. UpdateCharCount runs last so the
        /// counter shows the empty state.
        /// </summary>
        public HomeView()
        {
            InitializeComponent();

            TemplateCombo.SelectionChanged += TemplateCombo_SelectionChanged;
            SenderIdCombo.SelectionChanged += SenderIdCombo_SelectionChanged;

            ScheduleHourCombo.ItemsSource = Enumerable.Range(0, 24).Select(h => h.ToString("00")).ToList();
            ScheduleMinuteCombo.ItemsSource = Enumerable.Range(0, 60).Select(m => m.ToString("00")).ToList();
            ScheduleHourCombo.SelectedIndex = 0;
            ScheduleMinuteCombo.SelectedIndex = 0;
            ScheduleDatePicker.SelectedDate = DateTime.Today;

            UpdateCharCount();
        }

        /// <summary>
        /// Copies the list before appending the Custom option, so the caller's list is not changed
        /// and the Custom entry is always last.
        /// </summary>
        public void SetTemplates(List<TemplateInfo> templates)
        {
            var items = new List<TemplateInfo>(templates);
            items.Add(TemplateInfo.CustomOption);
            TemplateCombo.ItemsSource = items;
        }

        /// <summary>
        /// Same copy-then-append pattern as SetTemplates, ending with the Custom sender option.
        /// </summary>
        public void SetSenderIds(List<SenderIdInfo> senderIds)
        {
            var items = new List<SenderIdInfo>(senderIds);
            items.Add(SenderIdInfo.CustomOption);
            SenderIdCombo.ItemsSource = items;
        }

        /// <summary>
        /// Keeps the user's mobile column if the new headers still contain it. Otherwise it takes
        /// the first header containing 'mobile' or 'phone' (case-insensitive), then the first
        /// header, then none; for example ['Name','Phone No'] selects 'Phone No'.
        /// </summary>
        public void SetMobileColumnOptions(List<string> headers)
        {
            var previous = MobileColumnCombo.SelectedItem as string;

            MobileColumnCombo.ItemsSource = headers;

            if (previous != null && headers.Contains(previous))
            {
                MobileColumnCombo.SelectedItem = previous;
            }
            else
            {
                string mobile = headers.Find(h =>
                    h.IndexOf("mobile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    h.IndexOf("phone", StringComparison.OrdinalIgnoreCase) >= 0);
                MobileColumnCombo.SelectedItem = mobile ?? (headers.Count > 0 ? headers[0] : null);
            }

            // Stored after the mobile pick, then pushed into every Standard blank so their options
            // and matches use the new columns.
            _headers = headers;
            RefreshStandardBlankOptions();
        }

        /// <summary>
        /// Sets the selection to null when no template has that ID, and does nothing before
        /// SetTemplates has supplied a list.
        /// </summary>
        public void SelectTemplateById(string templateId)
        {
            var templates = TemplateCombo.ItemsSource as List<TemplateInfo>;
            if (templates == null) return;

            TemplateCombo.SelectedItem = templates.Find(t => t.TemplateId == templateId);
        }

        public TemplateInfo SelectedTemplate => TemplateCombo.SelectedItem as TemplateInfo;

        public SenderIdInfo SelectedSenderId => SenderIdCombo.SelectedItem as SenderIdInfo;

        /// <summary>
        /// For the Custom option the ID is the trimmed text typed in TemplateCustomBox; with
        /// nothing selected it is an empty string.
        /// </summary>
        public string EffectiveTemplateId
        {
            get
            {
                var selected = SelectedTemplate;
                if (selected == null) return string.Empty;
                if (!selected.IsCustomOption) return selected.TemplateId;
                return (TemplateCustomBox.Text ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Mirrors EffectiveTemplateId for sender IDs, reading SenderIdCustomBox for the Custom
        /// option.
        /// </summary>
        public string EffectiveSenderId
        {
            get
            {
                var selected = SelectedSenderId;
                if (selected == null) return string.Empty;
                if (!selected.IsCustomOption) return selected.SenderId;
                return (SenderIdCustomBox.Text ?? string.Empty).Trim();
            }
        }

        public string SelectedMobileColumn => MobileColumnCombo.SelectedItem as string;

        public string MessageText
        {
            get
            {
                // In Standard mode the reconstructed cache always wins
                if (_smsType == SmsType.Standard)
                {
                    return _standardMessageCache;
                }

                // Only in non-Standard modes is the typed text returned.
                return MessageBox.Text;
            }
            set
            {
                // The setter always writes the text box, so in Standard mode the value set here is
                // not what the getter returns.
                MessageBox.Text = value;
            }
        }

        /// <summary>
        /// True when Standard mode has no listed template chosen, meaning either nothing or the
        /// Custom option, because Standard messages are built only from a listed template's text.
        /// </summary>
        public bool IsStandardModeMissingTemplate =>
            _smsType == SmsType.Standard && (SelectedTemplate == null || SelectedTemplate.IsCustomOption);

        public bool IsScheduleEnabled => ScheduleCheckBox.IsChecked == true;

        /// <summary>
        /// Null when scheduling is off or any part is unselected. Otherwise it returns the picked
        /// date at midnight plus the hour and minute, so '14' and '05' give 14:05 on that day.
        /// </summary>
        public DateTime? ScheduledDateTime
        {
            get
            {
                if (!IsScheduleEnabled) return null;

                var date = ScheduleDatePicker.SelectedDate;
                if (!date.HasValue || ScheduleHourCombo.SelectedItem == null || ScheduleMinuteCombo.SelectedItem == null) return null;

                int hour = int.Parse((string)ScheduleHourCombo.SelectedItem);
                int minute = int.Parse((string)ScheduleMinuteCombo.SelectedItem);
                return date.Value.Date.AddHours(hour).AddMinutes(minute);
            }
        }

        /// <summary>
        /// Formats as day, month, four-digit year, hour and minute with no separators: day 5, month
        /// 3 at 14:05 gives '0503', then the year, then '1405'. The result is null when not
        /// scheduled.
        /// </summary>
        public string ScheduleParameter => ScheduledDateTime?.ToString("ddMMyyyyHHmm");

        public void SetRowCountText(string text) => RowCountText.Text = text;

        /// <summary>
        /// Disables Preview and relabels it while busy; the 'Preview' label returns when busy is
        /// cleared.
        /// </summary>
        public void SetBusy(bool busy)
        {
            PreviewButton.IsEnabled = !busy;
            PreviewButton.Content = busy ? "Sending..." : "Preview";
        }

        /// <summary>
        /// Switching mode swaps the blank-building panel for the text box. Entering Standard
        /// rebuilds the blanks from the current template, which discards earlier blank choices. The
        /// counter is refreshed in both directions because MessageText changes its source.
        /// </summary>
        public void SetSmsType(SmsType type)
        {
            _smsType = type;
            bool standard = type == SmsType.Standard;

            StandardMessagePanel.Visibility = standard ? Visibility.Visible : Visibility.Collapsed;
            CustomizedHintText.Visibility = standard ? Visibility.Collapsed : Visibility.Visible;
            MessageBox.Visibility = standard ? Visibility.Collapsed : Visibility.Visible;

            if (standard)
            {
                RebuildStandardMessage();
            }

            UpdateCharCount();
        }

        /// <summary>
        /// The Custom option shows the ID entry box. In Standard mode the blanks are rebuilt;
        /// otherwise a listed template's message is copied into the text box, replacing any typed
        /// text, while the Custom option leaves that text untouched.
        /// </summary>
        private void TemplateCombo_SelectionChanged(object sender, EventArgs e)
        {
            var template = SelectedTemplate;
            bool custom = template?.IsCustomOption == true;

            TemplateCustomBox.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            TemplateCustomHint.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;

            if (_smsType == SmsType.Standard)
            {
                RebuildStandardMessage();
            }
            else if (template != null && !custom)
            {
                MessageBox.Text = template.Message;
            }

            // Auto-select the sender ID this template was written for
            if (template != null && !custom)
            {
                // Picks the listed sender whose ID equals the template's, ignoring case; if none
                // matches, the current sender stays selected.
                var senderIds = SenderIdCombo.ItemsSource as List<SenderIdInfo>;
                var match = senderIds?.Find(s => !s.IsCustomOption &&
                    string.Equals(s.SenderId, template.SenderId, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    SenderIdCombo.SelectedItem = match;
                }
            }
        }

        /// <summary>
        /// Shows the free-text sender box and hint only for the Custom sender option.
        /// </summary>
        private void SenderIdCombo_SelectionChanged(object sender, EventArgs e)
        {
            bool custom = SelectedSenderId?.IsCustomOption == true;
            SenderIdCustomBox.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            SenderIdCustomHint.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        }

        #region Standard mode message construction

        /// <summary>
        /// Builds blanks for a listed template. With no template or the Custom option, the panel is
        /// emptied and the message becomes empty.
        /// </summary>
        private void RebuildStandardMessage()
        {
            var selected = SelectedTemplate;
            if (selected != null && !selected.IsCustomOption)
            {
                BuildStandardMessageLayout(selected.Message);
            }
            else
            {
                ShowStandardPlaceholder();
            }
        }

        private void ShowStandardPlaceholder()
        {
            _standardSegments.Clear();
            StandardMessagePanelItems.Children.Clear();

            _standardMessageCache = string.Empty;
            UpdateCharCount();
        }

        /// <summary>
        /// Walks the token matches in order, adding the literal text before each token, then a
        /// blank slot, then any text after the last token, so segments and panel children follow
        /// template order. For 'Dear ##Name##!' this gives 'Dear ', a Name blank and '!'. A null or
        /// empty message leaves no segments and an empty message.
        /// </summary>
        private void BuildStandardMessageLayout(string templateMessage)
        {
            _standardSegments.Clear();
            StandardMessagePanelItems.Children.Clear();

            if (!string.IsNullOrEmpty(templateMessage))
            {
                int lastIndex = 0;
                foreach (Match match in TokenPattern.Matches(templateMessage))
                {
                    if (match.Index > lastIndex)
                    {
                        string literal = templateMessage.Substring(lastIndex, match.Index - lastIndex);
                        AddLiteralRun(literal);
                        _standardSegments.Add(literal);
                    }

                    // Group 1 matched for the ## form and group 2 for the {# #} form; trimming
                    // turns '## Name ##' into 'Name'.
                    string tokenName = match.Groups[1].Success
                                       ? match.Groups[1].Value
                                       : match.Groups[2].Value;
                    tokenName = tokenName.Trim();

                    var slot = CreateBlankSlot(tokenName);
                    StandardMessagePanelItems.Children.Add(slot.ContainerPanel);
                    _standardSegments.Add(slot);

                    // Moving past the whole token keeps the next literal from including it.
                    lastIndex = match.Index + match.Length;
                }

                if (lastIndex < templateMessage.Length)
                {
                    string tail = templateMessage.Substring(lastIndex);
                    AddLiteralRun(tail);
                    _standardSegments.Add(tail);
                }
            }

            // Joins the finished segment list into the cached message and refreshes the counter.
            RecomputeStandardMessage();
        }

        /// <summary>
        /// Only adds display blocks; the caller records the literal as a single segment, so the
        /// message keeps the exact original spacing.
        /// </summary>
        private void AddLiteralRun(string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            foreach (Match word in WordSplitPattern.Matches(text))
            {
                StandardMessagePanelItems.Children.Add(new TextBlock
                {
                    Text = word.Value,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
        }

        /// <summary>
        /// Builds the picker and a hidden custom row (text box plus back button) side by side in
        /// one container. The picker is preset to the first header that contains the token name or
        /// is contained by it, ignoring case, so token 'Name' matches header 'Full Name'. With no
        /// match the slot starts in custom mode. Handlers are attached after the preset, so the
        /// preset does not run them.
        /// </summary>
        private BlankSlot CreateBlankSlot(string tokenName)
        {
            var combo = new SearchableComboBox
            {
                Width = 120,
                Height = 24,
                Margin = new Thickness(2, 1, 2, 1),
                VerticalAlignment = VerticalAlignment.Center,
                ItemsSource = BuildBlankOptions()
            };

            var customBox = new TextBox
            {
                Width = 110,
                Padding = new Thickness(4),
                VerticalAlignment = VerticalAlignment.Center
            };

            var backButton = new Button
            {
                Content = "↩",
                Width = 20,
                Padding = new Thickness(0),
                Margin = new Thickness(2, 0, 0, 0),
                ToolTip = "Choose a column instead",
                Cursor = Cursors.Hand
            };

            var customRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2, 1, 2, 1),
                Visibility = Visibility.Collapsed
            };
            customRow.Children.Add(customBox);
            customRow.Children.Add(backButton);

            var container = new StackPanel { Orientation = Orientation.Horizontal };
            container.Children.Add(combo);
            container.Children.Add(customRow);

            var slot = new BlankSlot
            {
                TokenName = tokenName,
                Combo = combo,
                CustomBox = customBox,
                CustomRow = customRow,
                ContainerPanel = container
            };

            // Pre-select the header matching the token name, else fall back to Custom Text
            string match = _headers.Find(h =>
                h.IndexOf(tokenName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                tokenName.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null)
            {
                combo.SelectedItem = match;
            }
            else
            {
                SwitchBlankToCustom(slot);
            }

            combo.SelectionChanged += (s, e) =>
            {
                if (combo.SelectedItem as string == CustomTextOption)
                {
                    SwitchBlankToCustom(slot);
                }
                else
                {
                    RecomputeStandardMessage();
                }
            };

            customBox.TextChanged += (s, e) => RecomputeStandardMessage();

            backButton.Click += (s, e) => SwitchBlankToPicker(slot);

            return slot;
        }

        /// <summary>
        /// Hides the picker, shows the text box and moves focus there; the blank then contributes
        /// the typed text, which may be empty.
        /// </summary>
        private void SwitchBlankToCustom(BlankSlot slot)
        {
            slot.IsCustom = true;
            slot.Combo.Visibility = Visibility.Collapsed;
            slot.CustomRow.Visibility = Visibility.Visible;
            slot.CustomBox.Focus();
            RecomputeStandardMessage();
        }

        /// <summary>
        /// Clears the typed text and the picker choice, so the blank yields its ##token##
        /// placeholder until a column is chosen.
        /// </summary>
        private void SwitchBlankToPicker(BlankSlot slot)
        {
            slot.IsCustom = false;
            slot.CustomBox.Text = string.Empty;
            slot.Combo.SelectedItem = null;
            slot.CustomRow.Visibility = Visibility.Collapsed;
            slot.Combo.Visibility = Visibility.Visible;
            RecomputeStandardMessage();
        }

        /// <summary>
        /// Builds a new list on each call: the sheet headers followed by 'Custom Text' as the last
        /// option.
        /// </summary>
        private List<string> BuildBlankOptions()
        {
            var items = new List<string>(_headers);
            items.Add(CustomTextOption);
            return items;
        }

        /// <summary>
        /// Replaces every blank's options with the current headers. Picker blanks keep their
        /// previous column if it is still offered, otherwise they rematch by token name, and with
        /// no match they turn custom. Custom blanks keep their text. The previous choice is read
        /// before the options are replaced.
        /// </summary>
        private void RefreshStandardBlankOptions()
        {
            foreach (var segment in _standardSegments)
            {
                if (!(segment is BlankSlot slot)) continue;

                string previous = slot.Combo.SelectedItem as string;
                var options = BuildBlankOptions();
                slot.Combo.ItemsSource = options;
                // Custom blanks get the new columns for when the user goes back to the picker,
                // but keep their typed text.
                if (slot.IsCustom) continue;

                // Keep the previous selection if still offered, else pick whichever header now matches
                string match = previous != null && options.Contains(previous)
                    ? previous
                    : _headers.Find(h =>
                        h.IndexOf(slot.TokenName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        slot.TokenName.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0);

                if (match != null)
                {
                    slot.Combo.SelectedItem = match;
                }
                else
                {
                    SwitchBlankToCustom(slot);
                }
            }

            RecomputeStandardMessage();
        }

        /// <summary>
        /// Joins segments in order: literals as written, custom blanks as typed text, picker blanks
        /// as ##column## and unpicked blanks as ##token##. For 'Dear ##Name##' with 'Full Name'
        /// chosen, the cache becomes 'Dear ##Full Name##'. The chosen column is always written in
        /// the ## form, even when the template used {# #}.
        /// </summary>
        private void RecomputeStandardMessage()
        {
            var sb = new StringBuilder();

            foreach (var segment in _standardSegments)
            {
                if (segment is string literal)
                {
                    sb.Append(literal);
                }
                else if (segment is BlankSlot slot)
                {
                    if (slot.IsCustom)
                    {
                        sb.Append(slot.CustomBox.Text ?? string.Empty);
                    }
                    else
                    {
                        if (slot.Combo.SelectedItem is string columnName)
                        {
                            sb.Append("##" + columnName + "##");
                        }
                        else
                        {
                            // Nothing chosen yet: keep the token name as a placeholder
                            sb.Append("##" + slot.TokenName + "##");
                        }
                    }
                }
            }

            _standardMessageCache = sb.ToString();
            UpdateCharCount();
        }

        #endregion

        /// <summary>
        /// Only raises PreviewRequested; nothing is validated here.
        /// </summary>
        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            PreviewRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Edits in non-Standard mode update the counter; in Standard mode the box is hidden and
        /// the counter reads the cache instead.
        /// </summary>
        private void MessageBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCharCount();
        }

        /// <summary>
        /// Returns early while CharCountText is null, so calls made before the counter exists do
        /// nothing. It shows characters, encoding, part count and remaining characters from
        /// SmsMetricsCalculator, or just '0 characters' for empty text.
        /// </summary>
        private void UpdateCharCount()
        {
            if (CharCountText == null) return;

            var metrics = SmsMetricsCalculator.Calculate(MessageText);
            CharCountText.Text = metrics.Characters == 0
                              ? "0 characters"
                              : $"{metrics.Characters} characters | {(metrics.Unicode ? "Unicode" : "GSM-7")} | {metrics.Parts} SMS | {metrics.Remaining} remaining";
        }

        /// <summary>
        /// Shows the date and time pickers only while the box is ticked; ScheduledDateTime reads
        /// the same checkbox.
        /// </summary>
        private void ScheduleCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            SchedulePanel.Visibility = IsScheduleEnabled ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

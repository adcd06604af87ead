/*
 * Offers two SMS type choices in a combo box and reports selection changes through SmsTypeChanged,
 * while SetSmsType moves the selection without raising that event.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SmsExcelAddin.Controls;
using SmsExcelAddin.Models;

namespace SmsExcelAddin.Views
{
    /// <summary>
    /// Lets the user choose the SMS Type; changes are raised to the hosting pane.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        private static readonly List<SmsTypeOption> Options = new List<SmsTypeOption>
        {
            new SmsTypeOption { Display = "Standard version (Default)", Value = SmsType.Standard },
            new SmsTypeOption { Display = "Customized version", Value = SmsType.Customized }
        };

        public event Action<SmsType> SmsTypeChanged;

        /// <summary>
        /// True only while SetSmsType runs, so a programmatic selection does not echo back to the
        /// pane as a user change and get saved again.
        /// </summary>
        private bool _suppressChangedEvent;

        public SettingsView()
        {
            InitializeComponent();

            SmsTypeCombo.ItemsSource = Options;
            SetSmsType(SmsType.Standard);
        }

        public void SetSmsType(SmsType type)
        {
            _suppressChangedEvent = true;
            // A type with no matching option falls back to the first one, Standard.
            SmsTypeCombo.SelectedItem = Options.Find(o => o.Value == type) ?? Options[0];
            _suppressChangedEvent = false;
        }

        private void SmsTypeCombo_SelectionChanged(object sender, EventArgs e)
        {
            if (_suppressChangedEvent)
            {
                return;
            }
            if (SmsTypeCombo.SelectedItem is SmsTypeOption option)
            {
                SmsTypeChanged?.Invoke(option.Value);
            }
        }

        private class SmsTypeOption
        {
            public string Display { get; set; }
            public SmsType Value { get; set; }

            /// <summary>
            /// The combo box displays each option through ToString, so Display is the visible text.
            /// </summary>
            public override string ToString() => Display;
        }
    }
}

/*
 * A text box with a popup list that lets the user pick an item by typing. ItemsSource is copied
 * into _allItems, and each keystroke filters that copy by a case-insensitive substring match on
 * each item's display text. A click, Enter, or a single remaining match commits the item into the
 * two-way SelectedItem. Text written from code goes through SetEditText, so it does not re-filter.
 * CommitSelection sets _committing so the SelectedItem callback does not repeat its work, and
 * SelectionChanged fires once per commit and also when SelectedItem is set from outside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmsExcelAddin.Controls
{
    public partial class SearchableComboBox : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable),
                typeof(SearchableComboBox), new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty DisplayMemberPathProperty =
            DependencyProperty.Register(nameof(DisplayMemberPath), typeof(string),
                typeof(SearchableComboBox), new PropertyMetadata(null));

        /// <summary>
        /// BindsTwoWayByDefault lets a plain binding push committed items back to its source.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object),
                typeof(SearchableComboBox),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedItemChanged));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string DisplayMemberPath
        {
            get => (string)GetValue(DisplayMemberPathProperty);
            set => SetValue(DisplayMemberPathProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public event EventHandler SelectionChanged;

        private List<object> _allItems = new List<object>();
        private bool _suppressTextChanged;
        private bool _committing;

        public SearchableComboBox()
        {
            InitializeComponent();
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (SearchableComboBox)d;
            // The source is copied here, so changes to the original collection only appear after
            // ItemsSource is assigned again. A null source gives an empty list.
            ctrl._allItems = e.NewValue == null
                ? new List<object>()
                : ((IEnumerable)e.NewValue).Cast<object>().ToList();

            // Resets the box to the selected item's text, which also drops any half-typed filter.
            ctrl.SetEditText(ctrl.SelectedItem);
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (SearchableComboBox)d;
            // While CommitSelection sets SelectedItem it writes the text itself afterwards and
            // raises SelectionChanged once, so this echo is skipped.
            if (ctrl._committing) return;
            ctrl.SetEditText(e.NewValue);
            // A set from code is a selection change too; callers rely on it to react.
            ctrl.SelectionChanged?.Invoke(ctrl, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the public property named by DisplayMemberPath through reflection. If no property
        /// has that exact name, including dotted paths, it falls back to ToString. A property that
        /// holds null gives an empty string.
        /// </summary>
        private string DisplayText(object item)
        {
            if (item == null) return string.Empty;
            if (!string.IsNullOrEmpty(DisplayMemberPath))
            {
                var prop = item.GetType().GetProperty(DisplayMemberPath);
                if (prop != null)
                    return prop.GetValue(item)?.ToString() ?? string.Empty;
            }
            return item.ToString();
        }

        private void SetEditText(object item)
        {
            // The flag makes EditBox_TextChanged ignore this write, so setting text from code does
            // not re-filter the list or reopen the popup.
            _suppressTextChanged = true;
            EditBox.Text = DisplayText(item);
            EditBox.CaretIndex = EditBox.Text.Length;
            _suppressTextChanged = false;
        }

        private void EditBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting everything means the first keystroke replaces the shown selection rather
            // than appending to it.
            EditBox.SelectAll();
            ShowFilteredList(EditBox.Text);
        }

        private void EditBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressTextChanged) return;
            ShowFilteredList(EditBox.Text);
        }

        private void DropToggle_Click(object sender, RoutedEventArgs e)
        {
            if (ResultsPopup.IsOpen)
            {
                ResultsPopup.IsOpen = false;
                return;
            }
            // Focusing may run GotFocus with the current text, so the empty filter that follows
            // makes sure the full list is shown.
            EditBox.Focus();
            ShowFilteredList(string.Empty);
        }

        private void ShowFilteredList(string filterText)
        {
            // Blank or whitespace text shows every item. Otherwise "del" keeps "New Delhi" because
            // the match ignores case and may start anywhere in the text.
            IEnumerable<object> filtered = string.IsNullOrWhiteSpace(filterText)
                ? _allItems
                : _allItems.Where(i => DisplayText(i).IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0);

            // ToList always produces a List<object>, which EditBox_PreviewKeyDown relies on when
            // it counts the matches.
            ResultsList.ItemsSource = filtered.ToList();

            if (!string.IsNullOrEmpty(DisplayMemberPath))
                ResultsList.DisplayMemberPath = DisplayMemberPath;

            // The popup opens only when at least one item matches.
            ResultsPopup.IsOpen = ResultsList.Items.Count > 0;
        }

        private void EditBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                if (!ResultsPopup.IsOpen)
                    ShowFilteredList(EditBox.Text);
                if (ResultsList.Items.Count > 0)
                {
                    ResultsList.Focus();
                    // Selecting and focusing the first container moves keyboard input into the
                    // list, so Up, Down and Enter then act on its items.
                    ResultsList.SelectedIndex = 0;
                    (ResultsList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ResultsPopup.IsOpen = false;
            }
            else if (e.Key == Key.Return)
            {
                // Enter commits only when exactly one item matches. For example, "mum" leaving
                // only "Mumbai" commits it, while two matches or a list not yet filled do nothing.
                if (ResultsList.ItemsSource is List<object> list && list.Count == 1)
                {
                    CommitSelection(list[0]);
                    e.Handled = true;
                }
            }
        }

        private void ResultsList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ResultsList.SelectedItem != null)
                CommitSelection(ResultsList.SelectedItem);
        }

        private void ResultsList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && ResultsList.SelectedItem != null)
            {
                CommitSelection(ResultsList.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ResultsPopup.IsOpen = false;
                EditBox.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// SelectedItem is set before the popup closes, so ResultsPopup_Closed restores the text of
        /// the new item rather than the old one.
        /// </summary>
        private void CommitSelection(object item)
        {
            _committing = true;
            SelectedItem = item;
            _committing = false;
            SetEditText(item);
            ResultsPopup.IsOpen = false;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void EditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // leave the popup open so user can still click items
        }

        /// <summary>
        /// Typed text that was not committed is discarded here, including after Escape, but not
        /// when the list closed because the filter matched nothing while the user is typing.
        /// </summary>
        private void ResultsPopup_Closed(object sender, EventArgs e)
        {
            // Only ShowFilteredList empties the list, and it closes the popup as it does so.
            if (ResultsList.Items.Count == 0) return;
            // restore text to the current selection when the list closes
            SetEditText(SelectedItem);
        }
    }
}

/*
 * Modal preview of the first row's recipient and message. Send sets ProceedToSend to true and Edit
 * sets it to false; both buttons close the window so the caller can read the flag.
 */
using System.Windows;

namespace SmsExcelAddin.Views
{
    public partial class PreviewDialog : Window
    {
        public bool ProceedToSend { get; private set; }

        public PreviewDialog(string previewMobile, int previewRowNumber, string previewMessage)
        {
            InitializeComponent();

            // An empty mobile is shown as "(missing mobile)".
            ToText.Text = $"Row {previewRowNumber}, to {(string.IsNullOrEmpty(previewMobile) ? "(missing mobile)" : previewMobile)}";
            MessageText.Text = previewMessage;
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            ProceedToSend = true;
            Close();
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            ProceedToSend = false;
            Close();
        }
    }
}

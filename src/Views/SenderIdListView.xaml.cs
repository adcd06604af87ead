/*
 * Shows the given sender ID list in a grid by binding it directly as the grid's items source.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using SmsExcelAddin.Models;

namespace SmsExcelAddin.Views
{
    public partial class SenderIdListView : UserControl
    {
        public SenderIdListView()
        {
            InitializeComponent();
        }

        public void SetSenderIds(List<SenderIdInfo> senderIds)
        {
            SenderIdsGrid.ItemsSource = senderIds;
        }
    }
}

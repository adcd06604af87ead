/*
 * Shows templates in a grid and raises TemplateActivated with the row the user double-clicks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SmsExcelAddin.Models;

namespace SmsExcelAddin.Views
{
    public partial class TemplateListView : UserControl
    {
        public event Action<TemplateInfo> TemplateActivated;

        public TemplateListView()
        {
            InitializeComponent();
        }

        public void SetTemplates(List<TemplateInfo> templates)
        {
            TemplatesGrid.ItemsSource = templates;
        }

        private void TemplatesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no selected TemplateInfo, such as on the header or an empty
            // area, raises nothing.
            if (TemplatesGrid.SelectedItem is TemplateInfo tpl)
                TemplateActivated?.Invoke(tpl);
        }
    }
}

using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using SmsExcelAddin.Ribbon;
using SmsExcelAddin.Views;
using Excel = Microsoft.Office.Interop.Excel;

namespace SmsExcelAddin
{
    /// <summary>
    /// The add-in's start: Excel creates it, asks it for the ribbon, and the ribbon's button
    /// opens the task pane through <see cref="ShowTaskPane"/>.
    /// </summary>
    public class ThisAddIn : AddInBase
    {
        private CustomTaskPane _taskPane;

        public ThisAddIn(Excel.Application application)
        {
            Application = application;
            Globals.ThisAddIn = this;
        }

        public Excel.Application Application { get; }

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new SmsRibbon();
        }

        /// <summary>
        /// The pane is created on the first call only, so the signed-in session and the composed
        /// message survive closing and reopening it.
        /// </summary>
        public void ShowTaskPane()
        {
            if (_taskPane == null)
            {
                // A task pane takes a WinForms control, so the WPF view sits in an ElementHost.
                var host = new UserControl();
                host.Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = new MainPaneView() });
                _taskPane = CustomTaskPanes.Add(host, MainPaneView.AppDisplayName);
            }

            _taskPane.Visible = true;
        }
    }

    /// <summary>
    /// Gives the ribbon and the views the running add-in.
    /// </summary>
    public static class Globals
    {
        public static ThisAddIn ThisAddIn { get; internal set; }
    }
}

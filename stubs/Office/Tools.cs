// Stand-in for VSTO's add-in runtime (Microsoft.Office.Tools), which is no package: the add-in's
// base class and its task panes, with only what the add-in and the ExcelHost example use.
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public abstract class AddInBase
    {
        public CustomTaskPaneCollection CustomTaskPanes { get; } = new CustomTaskPaneCollection();

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        /// <summary>
        /// How the host asks the add-in for its ribbon when it loads it.
        /// </summary>
        public IRibbonExtensibility RequestRibbon()
        {
            return CreateRibbonExtensibilityObject();
        }
    }

    public class CustomTaskPaneCollection : List<CustomTaskPane>
    {
        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title);
            Add(pane);
            return pane;
        }
    }

    /// <summary>
    /// Excel docks a task pane beside the sheet; here it is a plain window holding the control.
    /// </summary>
    public class CustomTaskPane
    {
        private Form _window;

        public CustomTaskPane(UserControl control, string title)
        {
            Control = control;
            Title = title;
        }

        public UserControl Control { get; }

        public string Title { get; }

        /// <summary>
        /// Showing the pane opens its window and returns when the user closes it, since the
        /// host has no message loop of its own to keep the window alive.
        /// </summary>
        public bool Visible
        {
            get => _window != null && _window.Visible;
            set
            {
                if (!value)
                {
                    _window?.Hide();
                    return;
                }
                if (_window == null)
                {
                    _window = new Form { Text = Title, Width = 420, Height = 720 };
                    Control.Dock = DockStyle.Fill;
                    _window.Controls.Add(Control);
                }

                _window.ShowDialog();
            }
        }
    }
}

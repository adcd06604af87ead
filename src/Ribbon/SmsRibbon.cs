/*
 * Supplies Excel's ribbon. Office calls GetCustomUI to read the markup from an embedded resource,
 * then calls OnRibbonLoad with the ribbon handle. The login button callback opens the add-in's
 * task pane.
 */
using System.Reflection;
using Microsoft.Office.Core;

namespace SmsExcelAddin.Ribbon
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public class SmsRibbon : IRibbonExtensibility
    {
        private IRibbonUI _ribbon;

        public string GetCustomUI(string ribbonId)
        {
            // The resource name is the default namespace plus the folder path, so moving or
            // renaming SmsRibbon.xml changes it and makes this method throw.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SmsExcelAddin.Ribbon.SmsRibbon.xml"))
            {
                if (stream == null)
                    throw new System.InvalidOperationException("Embedded ribbon resource 'SmsExcelAddin.Ribbon.SmsRibbon.xml' not found. Ensure Ribbon/SmsRibbon.xml has Build Action = Embedded Resource.");
                using (var reader = new System.IO.StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        public void OnRibbonLoad(IRibbonUI ribbonUi)
        {
            _ribbon = ribbonUi;
        }

        public void OnSmsLoginButtonClick(IRibbonControl control)
        {
            Globals.ThisAddIn.ShowTaskPane();
        }
    }
}

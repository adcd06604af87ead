// Stand-in for Excel as the add-in's host: it does Excel's part of loading the add-in over a
// worksheet read from a CSV file, and is not Excel itself.
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using SmsExcelAddin;

namespace ExcelHost
{
    public static class Program
    {
        private class RibbonUI : IRibbonUI
        {
        }

        private class RibbonControl : IRibbonControl
        {
        }

        [STAThread]
        public static int Main(string[] args)
        {
            string csvPath = args.Length > 0 ? args[0] : "contacts.csv";
            var application = new Excel.Application
            {
                ActiveWorkbook = new Excel.Workbook { ActiveSheet = Excel.Worksheet.FromCsv(csvPath) }
            };

            var addIn = new ThisAddIn(application);
            IRibbonExtensibility ribbon = addIn.RequestRibbon();
            string ribbonXml = ribbon.GetCustomUI("Microsoft.Excel.Workbook");
            Console.WriteLine(ribbonXml);

            // Excel calls the ribbon's callbacks by the names its XML gives them.
            XElement customUI = XElement.Parse(ribbonXml);
            string onLoad = (string)customUI.Attribute("onLoad");
            string onAction = customUI.Descendants(customUI.Name.Namespace + "button").Select(b => (string)b.Attribute("onAction")).First();

            Console.WriteLine("Calling " + onLoad);
            ribbon.GetType().GetMethod(onLoad).Invoke(ribbon, new object[] { new RibbonUI() });

            Console.WriteLine("Pressing the button: " + onAction);
            try
            {
                ribbon.GetType().GetMethod(onAction).Invoke(ribbon, new object[] { new RibbonControl() });
            }
            catch (Exception ex)
            {
                // The task pane is WPF, which only Windows with .NET Framework has.
                Console.WriteLine("The task pane could not open here: " + (ex.InnerException ?? ex).Message);
                return 1;
            }

            return 0;
        }
    }
}

/*
 * Checks that the ribbon XML handed to the host names an onLoad callback and exactly one button's
 * onAction, with the expected names. It also checks that the ribbon object has public methods by
 * those names, because the host finds and calls them by reflection.
 */
using System.Linq;
using System.Xml.Linq;
using SmsExcelAddin;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace SmsExcelAddin.Tests
{
    public class RibbonTests
    {
        [Fact]
        public void RibbonHandedToTheHostNamesCallbacksTheRibbonHas()
        {
            var ribbon = new ThisAddIn(new Excel.Application()).RequestRibbon();
            XElement customUI = XElement.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));

            string onLoad = (string)customUI.Attribute("onLoad");
            // Single throws unless there is exactly one button.
            string onAction = customUI.Descendants(customUI.Name.Namespace + "button").Select(b => (string)b.Attribute("onAction")).Single();

            Assert.Equal("OnRibbonLoad", onLoad);
            Assert.Equal("OnSmsLoginButtonClick", onAction);
            Assert.NotNull(ribbon.GetType().GetMethod(onLoad));
            Assert.NotNull(ribbon.GetType().GetMethod(onAction));
        }
    }
}

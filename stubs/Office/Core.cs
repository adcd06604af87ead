// Stand-in for Office's ribbon types (Microsoft.Office.Core), which no package registry serves
// here: only what the add-in's ribbon and the ExcelHost example use.
namespace Microsoft.Office.Core
{
    /// <summary>
    /// What Office asks an add-in for: the ribbon's XML, whose callbacks it then calls by name.
    /// </summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string ribbonId);
    }

    /// <summary>
    /// The loaded ribbon, handed to the XML's onLoad callback.
    /// </summary>
    public interface IRibbonUI
    {
    }

    /// <summary>
    /// The ribbon control whose action is being run, handed to an onAction callback.
    /// </summary>
    public interface IRibbonControl
    {
    }
}

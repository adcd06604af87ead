namespace SmsExcelAddin.Models
{
    /// <summary>
    /// How Home builds the message: Standard fills a template's blanks, Customized takes free
    /// text. Standard is the default, so it stays the first value.
    /// </summary>
    public enum SmsType
    {
        Standard,
        Customized
    }
}

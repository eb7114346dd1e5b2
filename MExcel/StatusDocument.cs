using Excel = Microsoft.Office.Interop.Excel;

namespace MExcel
{
    /// <summary>
    /// Keeps what the add-in last saw of Excel: the name of the latest application event and the
    /// latest range an event named.
    /// </summary>
    public class StatusDocument
    {
        public static string latestEvent { get; private set; }

        public Excel.Range latestRange { get; private set; }

        public static void SetEvent(string name)
        {
            latestEvent = name;
        }

        public void SetRange(Excel.Range range)
        {
            latestRange = range;
        }
    }
}

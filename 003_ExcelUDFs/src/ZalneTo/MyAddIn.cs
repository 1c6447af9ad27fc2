/*
 * Implements Excel-DNA's add-in hooks, which run on load and unload but are empty.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace ZalneTo
{
    public class MyAddIn : IExcelAddIn
    {
        public void AutoOpen()
        {

        }

        public void AutoClose()
        {

        }
    }
}

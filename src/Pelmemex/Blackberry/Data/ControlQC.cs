/*
 * Reads QC control sample workbooks. One method reads panel identity fields from fixed cells of
 * the first worksheet; the other delegates to QCSampleHelper with a fixed worksheet name.
 */
using PrilaLix;
using PrilaLix.Interface;
using Pelmemex.Blackberry.Helpers;
using OfficeOpenXml;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Pelmemex.Blackberry.Data
{
    public class ControlQC
    {
        public static IQCControlPanelInfo QCSampleFileSupportsPanel(string filepath)
        {
            QCControlPanelInfo result = new QCControlPanelInfo();
            using (FileStream stream = File.OpenRead(filepath))
            {
                // Only the first worksheet is read. Cells are addressed as row and column, so
                // (2,2), (3,2) and (4,2) are B2, B3 and B4.
                var package = new ExcelPackage(stream);
                ExcelWorksheet webWorksheet = package.Workbook.Worksheets.First();

                result.PanelShortName = webWorksheet.GetValue<string>(2, 2);
                result.PanelVersion = webWorksheet.GetValue<int>(3, 2);
                NumberFormatInfo nfi = new CultureInfo("en-US").NumberFormat;
                // Parsing with en-US number format makes "1.5" read as one and a half, whatever
                // the current culture.
                result.ControlSamplePanelVersion = double.Parse(webWorksheet.GetValue<string>(4, 2), nfi);
            }
            return result;
        }

        public static IQCControl GetControlQC(string filepath, Panel panel)
        {
            string expectedWorksheetName = "QC Focus - NPX Signature";

            return QCSampleHelper.GetControlQC(filepath, panel, expectedWorksheetName, true);
        }
    }
}

using OfficeOpenXml;
using PrilaLix.Export;

namespace PrilaLix.Export
{
    public static partial class ExportXLSData
    {
        /// <summary>
        /// The assays an export writes, in panel order: the non-control assays when ExportAssays is
        /// set and the internal controls when ExportControlAssays is set, the same split the data
        /// rows make by InternalControl.
        /// </summary>
        private static IEnumerable<Assay> ApplyFilter(IEnumerable<Assay> assays, ExportOptions exportOptions)
        {
            return assays.Where(a => a.InternalControl ? exportOptions.ExportControlAssays : exportOptions.ExportAssays);
        }

        /// <summary>
        /// One CSV cell: text holding the separator, a quote or a line break is put in quotes with
        /// inner quotes doubled; null gives an empty cell.
        /// </summary>
        private static string StringToCSVCell(string text, string separator)
        {
            if (text == null)
            {
                return "";
            }
            if (text.Contains(separator) || text.Contains('"') || text.Contains('\n') || text.Contains('\r'))
            {
                return "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            return text;
        }

        /// <summary>
        /// Quotes a string for a CSV cell; the same rule as StringToCSVCell with the separator first.
        /// </summary>
        private static string QS(string separator, string text)
        {
            return StringToCSVCell(text, separator);
        }
    }
}

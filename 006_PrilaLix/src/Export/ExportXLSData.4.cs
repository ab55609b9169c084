using OfficeOpenXml;
using PrilaLix.Export;

namespace PrilaLix.Export
{
    public static partial class ExportXLSData
    {
    }
}

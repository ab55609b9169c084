using System;
using System.Linq;
using OfficeOpenXml;

namespace PrilaLix.NPXSig.Data
{
    /// <summary>
    /// This can be used to read metadata from file
    /// </summary>
    public class QCControlSampleFile
    {
        /// <summary>
        /// the indicated panel type(s) that the file supports
        /// </summary>
        public string SupportsPanelType { get; private set; }

        /// <summary>
        /// Holds the opened workbook; it is only set privately, so it is read from this instance
        /// after loading rather than assigned by callers.
        /// </summary>
        public ExcelPackage QCControlSampleExcelFile { get; private set; }


        /// <summary>
        /// The Qc Control samples excel file name
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// The version of the QCControlSamples file
        /// </summary>
        public string Version { get; private set; }
    }
}

using System;
using System.Globalization;

namespace PrilaLix.DataModel
{
    /// <summary>
    /// Holds all the settings direct to visualisation and 
    /// export of data such as decimal precision (of NPX) and
    /// number format (eg if you want to change the NPX value to
    /// display a "," instead of a ".") as well as some actual 
    /// settings relating to the data such as the display
    /// type (Abundance/NPX)
    /// </summary>
    public class DisplaySettings
    {
        /// <summary>
        /// The desired level of decimal precision for the (NPX/Abundance and derived)
        /// measures to be represented in
        /// </summary>
        public Int16 DecimalPrecision { get; set; } = 5;
        /// <summary>
        /// Defaults produce long-layout CSV output unless the caller changes them.
        /// </summary>
        public ExportLayout ExportLayout { get; set; } = ExportLayout.Long;

        public ExportFormat ExportFormat { get; set; } = ExportFormat.CSV;

        public DisplaySettings()
        {

        }

        /// <summary>
        /// The way that you want the data displayed - DisplayType.NPX
        /// or DisplayType.Abundance
        /// </summary>
        public DisplayType DisplayType { get; set; }

        /// <summary>
        /// NumberFormatInfo has no default, so it stays null until set and GetValue then formats
        /// with the current culture.
        /// </summary>
        public DataDisplayOption DataDisplayOption { get; set; }

        /// <summary>
        /// NumberFormatInfo stores the convention for how
        /// to format and parse numbers based on culture - e.g.
        /// to show certain symbols as thousand separators and 
        /// use certain symbols as decimal points
        /// </summary>
        public NumberFormatInfo NumberFormatInfo { get; set; }

        /// <summary>
        /// No logic here reads this flag; it is carried for callers.
        /// </summary>
        public bool IsRnD { get; set; }

    }
}

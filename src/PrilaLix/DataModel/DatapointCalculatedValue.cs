/*
 * Pairs a calculated value of any type with a ValueMask and turns it into display text: finite
 * doubles get the decimal precision and number format from DisplaySettings, and any other value
 * uses its own ToString.
 */
using System;

namespace PrilaLix.DataModel
{
    public class DatapointCalculatedValue
    {
        public ValueMask ValueMask { get; set; }
        public object Value { get; set; }


        public DatapointCalculatedValue(ValueMask valueMask, object value)
        {
            ValueMask = valueMask;
            Value = value;
        }

        public bool IsRealNumber()
        {
            if (Value is double)
            {
                var d = (double)Value;
                // NaN and infinities count as not real, so GetValue prints them through ToString
                // instead of the fixed-decimal format.
                return !Double.IsNaN(d) && !Double.IsInfinity(d) && !Double.IsNegativeInfinity(d);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets as string "as is" but only formatted according to the settings
        /// </summary>
        public string GetValue(DisplaySettings displaySettings)
        {
            if (IsRealNumber())
            {
                // A DecimalPrecision of 3 builds the format "0.000", so 1.5 becomes "1.500", with
                // the decimal separator taken from NumberFormatInfo.
                return ((double)Value).ToString("0." + new string('0', displaySettings.DecimalPrecision), displaySettings.NumberFormatInfo);
            }
            else
            {
                return Value.ToString();
            }
        }
    }




}

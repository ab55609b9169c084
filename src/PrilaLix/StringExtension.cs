/*
 * String helpers: a culture-tolerant double parser with a fallback value, a CSV field splitter
 * built on a regular expression, and a truncation that fits a suffix within the length limit.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace PrilaLix
{
    /*
     *
     * StringExtension.cs contains class StringExtension which adds extension functions to strings
     *
     */
    public static class StringExtension
    {

        /// <summary>
        /// Invariant Get double
        /// </summary>
        public static double GetDouble(this string value, double defaultValue)
        {
            // Try parsing in the current culture
            if (!double.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out double result)
                // Try sv-SE
                && !double.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("sv-SE"), out result)
                // Try EN-US
                && !double.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("en-US"), out result)
                // Try Invariant Culture
                && !double.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result)
                )
            {
                // Reached only when all four cultures fail. The styles allow only a leading sign
                // and a decimal point, so whitespace, group separators and exponents fail under
                // every culture. With en-US as the current culture, "1,5" fails there and then
                // parses under sv-SE as 1.5.
                result = defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Split a string with comma elements
        /// </summary>
        public static string[] SplitCSV(this string value, char separator)
        {
            try
            {
                List<string> values = new List<string>();

                // The separator goes into the pattern unescaped, so it must not be whitespace, '#'
                // or a character with regex meaning. A quoted field yields its content without the
                // outer quotes but keeps doubled quotes: "a""b" gives a""b.
                Regex csvSplit = new Regex(
                    "\\s*" +
                    $"(?:\"(?<val>[^\"]*(\"\"[^\"]*)*)\"\\s*|(?<val>[^{separator}]*))" +
                    $"(?:{separator}|$)",
                    RegexOptions.IgnorePatternWhitespace | RegexOptions.Multiline);

                Match previous = null;
                // For "a,b" the matches are "a," and "b", then an empty match at the end, which
                // the test below skips. For "a," the trailing empty match is kept because the
                // previous match ended with the separator, giving {"a", ""}.
                for (Match m = csvSplit.Match(value); m.Success; m = m.NextMatch())
                {
                    // An empty match right after a field that consumed no separator is not a field
                    if (m.Length == 0 && previous != null && previous.Index + previous.Length == m.Index
                        && (previous.Length == 0 || previous.Value[previous.Length - 1] != separator))
                    {
                        continue;
                    }

                    values.Add(m.Groups["val"].Value);
                    previous = m;
                }

                return values.ToArray();
            }
            catch (Exception e)
            {
                // Any exception, including the one a null value causes, is written to the console,
                // and the method returns null.
                Console.WriteLine(e);
            }

            return null;
        }

        public static string Truncate(this string value, int maxLength, string truncationSuffix = "...")
        {
            // Example: ("abcdefgh", 6) gives "abc...", and a maxLength of 2 gives "..". A negative
            // maxLength reaches Substring and throws.
            return string.IsNullOrEmpty(value) || value.Length <= maxLength
                ? value
                : maxLength < truncationSuffix.Length
                    ? truncationSuffix.Substring(0, maxLength)
                    : value.Substring(0, maxLength - truncationSuffix.Length) + truncationSuffix;
        }
    }
}

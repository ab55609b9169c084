/*
 * Builds a number format carrying the current culture's decimal separator, and deep-copies objects
 * by serializing them into a memory stream and deserializing the result.
 */
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace PrilaLix.Common
{
    public static class Common
    {
        /// <summary>
        /// Only the three decimal separators come from the current culture; every other setting
        /// keeps the new object's invariant defaults.
        /// </summary>
        public static NumberFormatInfo NumberFormatInfoCurrent()
        {
            NumberFormatInfo numberFormatInfo = new NumberFormatInfo()
            {
                NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                CurrencyDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                PercentDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator
            };
            return numberFormatInfo;
        }

        /// <summary>
        /// Requires a binary-serializable type; any serialization exception propagates to the
        /// caller.
        /// </summary>
        public static T CreateDeepCopyWithAttr<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(ms, obj);
                ms.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(ms);
            }
        }

        public static T CreateDeepCopyNoAttr<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                try
                {
                    // A null obj throws here and is caught, so the method returns default; only
                    // public read/write members survive the XML round trip.
                    XmlSerializer xs = new XmlSerializer(obj.GetType());
                    xs.Serialize(ms, obj);
                    ms.Seek(0, SeekOrigin.Begin);
                    return (T)xs.Deserialize(ms);
                }
                catch { }
            }
            // Reached only after any step above fails.
            return default;
        }
    }
}

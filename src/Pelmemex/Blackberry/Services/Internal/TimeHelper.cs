using System.Globalization;
using EFDataAccessLibrary.Models;

namespace Pelmemex.Blackberry.Services.Internal
{
    /// <summary>
    /// Time zone helpers for the audit trail, which stores UTC times with an IANA zone id.
    /// </summary>
    internal static class TimeHelper
    {
        /// <summary>
        /// The UTC time shown in the given IANA zone as ISO 8601 with its offset, to the second,
        /// e.g. "2024-05-01T14:03:12+02:00". Returns "" when the zone is missing or unknown.
        /// </summary>
        public static string UtcToIso8601SpecificTz(TimeZoneIANA? timeZone, DateTime utc)
        {
            if (timeZone == null || string.IsNullOrEmpty(timeZone.TimeZoneIdIANA))
            {
                return "";
            }

            TimeZoneInfo tz;
            try
            {
                tz = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZoneIdIANA);
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException || ex is InvalidTimeZoneException)
            {
                return "";
            }

            var utcTime = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            var local = TimeZoneInfo.ConvertTime(new DateTimeOffset(utcTime), tz);
            return local.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The IANA id of a time zone; a Windows id is converted, and an id that cannot be converted
        /// is returned as it is.
        /// </summary>
        public static string GetIanaTimeZoneId(TimeZoneInfo timeZone)
        {
            if (timeZone.HasIanaId)
            {
                return timeZone.Id;
            }

            return TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZone.Id, out var ianaId) ? ianaId! : timeZone.Id;
        }
    }
}

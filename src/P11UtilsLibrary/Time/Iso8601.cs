/*
 * Extension helpers that format DateTime and DateTimeOffset values as ISO 8601 strings in the
 * invariant culture, either keeping a local offset or forcing UTC with a trailing Z.
 */
using System.Globalization;

namespace P11UtilsLibrary.Time;

public static class Iso8601
{
    public static string ToIso8601ms(this DateTime date)
    {
        // K writes Z for Utc values, an offset such as +02:00 for Local values and nothing for
        // Unspecified values.
        return date.ToString("yyyy-MM-ddTHH:mm:ss.fffK", CultureInfo.InvariantCulture);
    }

    public static string ToIso8601LocalTz(this DateTimeOffset date)
    {
        return date.LocalDateTime.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture);
    }

    public static string ToIso8601LocalTz(DateTime input)
    {
        return input.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture);
    }

    public static string ToIso8601UTC(this DateTimeOffset date)
    {
        return date.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    public static string ToIso8601UTC(DateTime utc)
    {
        // Z here is a literal and the value is not converted, so callers must pass a time that is
        // already UTC.
        return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    public static (DateTimeOffset Tz, string Iso8601) NowLocalTz()
    {
        var now = DateTimeOffset.Now;
        return (now, now.ToIso8601LocalTz());
    }
}

// Stand-in for the outside business library (not available from any registry): turns a stored
// UTC date into the date the user sees.
using System.Globalization;
using System.Text.RegularExpressions;

namespace ALDANIX.Business.Helpers
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// A date without a kind is taken as UTC. The user's zone id (IANA or Windows) wins when
        /// it is known; else the offset in the user's local time text ("...+02:00" or
        /// "... GMT+0200 ..."); else the date stays in UTC.
        /// </summary>
        public static DateTime ToUserTimeZone(this DateTime date, string userLocalTime, string userLocalTimeZone)
        {
            var utc = date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime();
            if (!string.IsNullOrEmpty(userLocalTimeZone) && TimeZoneInfo.TryFindSystemTimeZoneById(userLocalTimeZone, out var zone))
            {
                return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, zone), DateTimeKind.Unspecified);
            }

            var match = Regex.Match(userLocalTime ?? "", @"(?:GMT|UTC|\d)([+-])(\d{2}):?(\d{2})\b");
            if (!match.Success)
            {
                return DateTime.SpecifyKind(utc, DateTimeKind.Unspecified);
            }
            var offset = new TimeSpan(int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture), 0);
            return DateTime.SpecifyKind(match.Groups[1].Value == "-" ? utc - offset : utc + offset, DateTimeKind.Unspecified);
        }
    }
}

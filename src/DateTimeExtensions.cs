using System;
using System.Globalization;

namespace Elvalio.CidClient
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Returns DateTime.MinValue for empty or unparseable text. RoundtripKind honours a "Z" or
        /// an offset, so such input converts to local time correctly.
        /// </summary>
        public static DateTime ToLocalTime(this string isoString)
        {
            if (string.IsNullOrWhiteSpace(isoString))
            {
                return DateTime.MinValue;
            }

            if (DateTime.TryParse(
                    isoString,
                    null,
                    DateTimeStyles.RoundtripKind,
                    out var result))
            {
                return result.ToLocalTime();
            }

            if (DateTime.TryParse(isoString, out result))
            {
                return result.ToLocalTime();
            }

            return DateTime.MinValue;
        }
    }
}

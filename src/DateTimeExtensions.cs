using System;
using System.Globalization;

namespace Elvalio.CidClient
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Returns DateTime.MinValue for empty or unparseable text. AssumeLocal converts a "Z" or an
        /// offset to local time and takes text without either as local time already.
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
                    DateTimeStyles.AssumeLocal,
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

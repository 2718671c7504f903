/*
 * Reduces a phone string to digits in Turkish international form without a plus sign: strip a
 * leading 00, then one leading 0, and prefix 90 to a remaining 10-digit number not starting with
 * 90; e.g. "0 (532) 111 22 33" gives "905321112233".
 */
using System.Text.RegularExpressions;

namespace Elvalio.CidClient
{
    public static class PhoneNormalizer
    {
        public static string NormalizeToE164ForTurkey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            string digits = Regex.Replace(raw, "[^0-9]", "");

            if (digits.StartsWith("00"))
            {
                digits = digits.Substring(2);
            }

            if (digits.StartsWith("0"))
            {
                digits = digits.Substring(1);
            }

            if (digits.Length == 10 && !digits.StartsWith("90"))
            {
                digits = "90" + digits;
            }

            return digits;
        }
    }
}

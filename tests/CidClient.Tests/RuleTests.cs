/*
 * Checks the conversion rules the client applies to backend data: phone normalisation, timestamp
 * text to local time, and model fallbacks for blank or unparseable values. The zone-sensitive
 * checks change the process-wide TZ variable and restore it in a finally block.
 */
using System;
using Xunit;

namespace Elvalio.CidClient.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Leading 0, a 00 prefix, no prefix and the full form must all give 90 plus the ten
        /// subscriber digits, and blank input gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("0532 123 45 67", "905321234567")]
        [InlineData("0090 532 123 45 67", "905321234567")]
        [InlineData("5321234567", "905321234567")]
        [InlineData("905321234567", "905321234567")]
        [InlineData("  ", "")]
        public void PhoneNormalizer_GivesTurkishE164Digits(string raw, string expected)
        {
            Assert.Equal(expected, PhoneNormalizer.NormalizeToE164ForTurkey(raw));
        }

        [Fact]
        public void ToLocalTime_HonoursZoneAndFallsBackToMinValue()
        {
            // Derived from the machine's own zone, so these assertions hold wherever the test
            // runs.
            var expected = new DateTime(2026, 12, 1, 7, 0, 0, DateTimeKind.Utc).ToLocalTime();

            Assert.Equal(expected, "2026-12-01T07:00:00Z".ToLocalTime());
            // 10:00 at +03:00 is the instant 07:00 UTC, so both must convert to the same value.
            Assert.Equal(expected, "2026-12-01T10:00:00+03:00".ToLocalTime());
            Assert.Equal(DateTime.MinValue, " ".ToLocalTime());
            Assert.Equal(DateTime.MinValue, "dün".ToLocalTime());

            // Text without a zone is already local time and keeps its clock time.
            var oldZone = Environment.GetEnvironmentVariable("TZ");
            try
            {
                Environment.SetEnvironmentVariable("TZ", "Europe/Istanbul");
                TimeZoneInfo.ClearCachedData();
                Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), "2026-12-01T07:00:00Z".ToLocalTime());
                Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), "2026-12-01 10:00:00".ToLocalTime());
                // DateTime.ToLocalTime treats any non-Local kind as UTC, so this holds only if
                // LastCallAt comes back with Local kind and 10:00 stays 10:00 rather than becoming
                // 13:00.
                Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), new CidLookupStats { LastCallAtRaw = "2026-12-01 10:00:00" }.LastCallAt!.Value.ToLocalTime());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", oldZone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void Models_FallBackForBlankValues()
        {
            Assert.Equal("905551112233", new CidPhoneSummary { Phone = " ", PhoneNorm = "905551112233" }.PhoneNumber);

            Assert.Null(new CidLookupStats { LastCallAtRaw = "" }.LastCallAt);
            Assert.Null(new CidLookupStats { LastCallAtRaw = "dün" }.LastCallAt);
            Assert.Null(new CidRecentCall { CallStartedAtRaw = " " }.CallStartedAt);
            Assert.Null(new CidRecentCall { CallStartedAtRaw = "dün" }.CallStartedAt);

            // Text starting with the multiplication sign is kept whole, and null becomes empty.
            Assert.Equal("× 2", new CidCustomerOrderRow { ProductsText = "× 2" }.ProductNameOnly);
            Assert.Equal("", new CidCustomerOrderRow { ProductsText = null! }.ProductNameOnly);

            Assert.Equal("Merkez Bayi", new CidCustomerOrderRow { PersonelName = " ", DealerName = "Merkez Bayi" }.DelivererName);
            Assert.Equal("-", new CidCustomerOrderRow().DelivererName);
        }
    }
}

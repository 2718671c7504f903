/*
 * Holds call counters and call timestamps, with each property bound to a snake_case JSON key
 * through Newtonsoft attributes. Unlike CidLookupStats, the two timestamps here are read directly
 * by the serializer as nullable DateTime values instead of being kept as raw text.
 */
using Newtonsoft.Json;
using System;

namespace Elvalio.CidClient
{
    public class CidCallStats
    {
        /// <summary>
        /// Starts as an empty string when the key is absent, but an explicit JSON null still
        /// overwrites it with null.
        /// </summary>
        [JsonProperty("last_status")]
        public string LastStatus { get; set; } = string.Empty;

        /// <summary>
        /// The counters are plain ints, so a missing key reads as 0, unlike the nullable counters
        /// in CidLookupStats.
        /// </summary>
        [JsonProperty("total_calls")]
        public int TotalCalls { get; set; }

        [JsonProperty("total_inbound")]
        public int TotalInbound { get; set; }

        [JsonProperty("total_outbound")]
        public int TotalOutbound { get; set; }

        [JsonProperty("answered")]
        public int Answered { get; set; }

        [JsonProperty("missed")]
        public int Missed { get; set; }

        [JsonProperty("rejected")]
        public int Rejected { get; set; }

        [JsonProperty("busy")]
        public int Busy { get; set; }

        [JsonProperty("first_call_at")]
        public DateTime? FirstCallAt { get; set; }

        [JsonProperty("last_call_at")]
        public DateTime? LastCallAt { get; set; }

        /// <summary>
        /// Null when the key is missing or null, so callers must tell "no average" apart from zero.
        /// </summary>
        [JsonProperty("avg_duration_sec")]
        public int? AvgDurationSec { get; set; }
    }
}

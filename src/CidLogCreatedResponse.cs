/*
 * Maps the reply returned after a call log is created, binding each property to its snake_case
 * JSON key. The string fields start empty, and CreatedAt stays null when the key is absent.
 */
using Newtonsoft.Json;
using System;

namespace Elvalio.CidClient
{
    public class CidLogCreatedResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("phone_raw")]
        public string PhoneRaw { get; set; } = string.Empty;

        [JsonProperty("phone_norm")]
        public string PhoneNorm { get; set; } = string.Empty;

        [JsonProperty("direction")]
        public string Direction { get; set; } = string.Empty;

        [JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; set; }
    }
}

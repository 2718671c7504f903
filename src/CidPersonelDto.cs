/*
 * Maps a personnel list reply grouped by dealer. The root holds dealers, each dealer holds its
 * personnel, and each personnel entry also repeats its own dealer id and name. The lists start
 * empty, so absent keys can still be enumerated.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elvalio.CidClient
{
    /// <summary>Bayi altinda calisan personel.</summary>
    public class CidPersonelDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so an entry without dealer_id reads as null even though the surrounding group
        /// still gives its dealer.
        /// </summary>
        [JsonProperty("dealer_id")]
        public int? DealerId { get; set; }

        [JsonProperty("dealer_name")]
        public string DealerName { get; set; } = string.Empty;
    }

    /// <summary>Bayi ve personelleri gruplu liste.</summary>
    public class CidDealerPersonelDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("personels")]
        public List<CidPersonelDto> Personels { get; set; } = new List<CidPersonelDto>();
    }

    public class CidPersonelListResponse
    {
        [JsonProperty("dealers")]
        public List<CidDealerPersonelDto> Dealers { get; set; } = new List<CidDealerPersonelDto>();
    }
}

/*
 * Defines the quick-order exchange. A request with an address, item lines, a note and meta fields
 * is serialized to snake_case JSON, and the reply returns an Ok flag, a message and an optional
 * draft record. Defaults fill Items, Note and Meta, so a freshly created request has none of these
 * null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elvalio.CidClient
{
    public class CidQuickOrderItemDto
    {
        [JsonProperty("product_id")]
        public int ProductId { get; set; }

        /// <summary>
        /// Decimal quantity, unlike the integer qty of order-history rows.
        /// </summary>
        [JsonProperty("qty")]
        public decimal Qty { get; set; }

        /// <summary>
        /// Price and Discount are nullable, so a line can be built with only a product and a
        /// quantity.
        /// </summary>
        [JsonProperty("price")]
        public decimal? Price { get; set; }

        [JsonProperty("discount")]
        public decimal? Discount { get; set; }
    }

    public class CidQuickOrderMetaDto
    {
        [JsonProperty("caller_phone")]
        public string CallerPhone { get; set; } = string.Empty;

        [JsonProperty("cid_log_id")]
        public long? CidLogId { get; set; }

        /// <summary>
        /// Preset to "cid" and sent with that value unless the caller overwrites it.
        /// </summary>
        [JsonProperty("source")]
        public string Source { get; set; } = "cid";

        [JsonProperty("personel_id")]
        public int? PersonelId { get; set; }
    }

    public class CidQuickOrderRequest
    {
        /// <summary>
        /// A long, so an int CidAddressSummary.Id converts to it implicitly.
        /// </summary>
        [JsonProperty("address_id")]
        public long AddressId { get; set; }

        [JsonProperty("items")]
        public List<CidQuickOrderItemDto> Items { get; set; } = new List<CidQuickOrderItemDto>();

        [JsonProperty("note")]
        public string Note { get; set; } = string.Empty;

        [JsonProperty("meta")]
        public CidQuickOrderMetaDto Meta { get; set; } = new CidQuickOrderMetaDto();
    }

    public class CidQuickOrderDraftDto
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("uuid")]
        public string Uuid { get; set; } = string.Empty;

        [JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        [JsonProperty("sales_channel")]
        public string SalesChannel { get; set; } = string.Empty;
    }

    public class CidQuickOrderResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Null whenever the reply has no draft key, so read it only after a null check.
        /// </summary>
        [JsonProperty("draft")]
        public CidQuickOrderDraftDto Draft { get; set; }
    }
}

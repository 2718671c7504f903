/*
 * Maps a customer order-history reply: an Ok and Message envelope, a customer summary and a list
 * of order rows. Each row carries serialized fields and two JsonIgnore properties that are
 * computed on every read for display, a trimmed product name and a deliverer name with fallbacks.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Elvalio.CidClient
{
    public class CidCustomerOrdersResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("customer")]
        public CidCustomerSummary Customer { get; set; }

        /// <summary>
        /// Starts as an empty list so a reply without the key can still be iterated, but a JSON
        /// null replaces it with null.
        /// </summary>
        [JsonProperty("orders")]
        public List<CidCustomerOrderRow> Orders { get; set; } = new List<CidCustomerOrderRow>();
    }

    public class CidCustomerOrderRow
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("order_no")]
        public string OrderNo { get; set; }

        [JsonProperty("delivered_at")]
        public DateTime? DeliveredAt { get; set; }

        [JsonProperty("delivered_at_h")]
        public string DeliveredAtText { get; set; }

        [JsonProperty("products_text")]
        public string ProductsText { get; set; }

        [JsonProperty("qty")]
        public int TotalQty { get; set; }

        [JsonProperty("payment_type")]
        public string PaymentTypeLabel { get; set; }

        [JsonProperty("sale_type")]
        public string SaleTypeLabel { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }

        [JsonProperty("discount")]
        public decimal Discount { get; set; }

        [JsonProperty("paid")]
        public decimal Paid { get; set; }

        [JsonProperty("balance")]
        public decimal Balance { get; set; }

        [JsonProperty("address")]
        public string AddressText { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }

        [JsonProperty("personel")]
        public string PersonelName { get; set; }

        [JsonProperty("dealer")]
        public string DealerName { get; set; }

        /// <summary>
        /// Cuts ProductsText before the first '×' and trims, so "Su 19L × 2" gives "Su 19L". A null
        /// text gives an empty string, and a '×' at index 0 is ignored because idx must be above
        /// zero, so the whole text is returned trimmed.
        /// </summary>
        [JsonIgnore]
        public string ProductNameOnly
        {
            get
            {
                var raw = ProductsText ?? string.Empty;
                var idx = raw.IndexOf('×');
                if (idx > 0)
                {
                    raw = raw.Substring(0, idx);
                }

                return raw.Trim();
            }
        }

        /// <summary>
        /// Prefers PersonelName, then DealerName, and falls back to "-". Names that are only
        /// whitespace count as missing.
        /// </summary>
        [JsonIgnore]
        public string DelivererName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(PersonelName))
                {
                    return PersonelName;
                }

                if (!string.IsNullOrWhiteSpace(DealerName))
                {
                    return DealerName;
                }

                return "-";
            }
        }
    }
}

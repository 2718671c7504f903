/*
 * Defines the JSON shapes of a caller-ID lookup reply and the details nested inside it. Each
 * property is bound to a snake_case or camelCase key by a JsonProperty attribute, so Json.NET can
 * fill it. A CidLookupResponse carries the looked-up number in raw and normalized form, call
 * statistics, recent calls and a list of CidLookupMatch entries. Each match groups a customer,
 * phones, addresses, a wallet, the last order with its items, preferred products and a deposit
 * text. Nullable value types mark fields the reply may leave out, so a missing number stays null
 * instead of becoming zero.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elvalio.CidClient.Backend
{
    /// <summary>
    /// Backend'deki DTO'lara uyumlu modeller.
    /// </summary>
    public class CidLookupResponse
    {
        /// <summary>
        /// Success flag as reported in the reply body.
        /// </summary>
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        /// <summary>
        /// PhoneRaw and PhoneNorm give the number as received and after normalization. Wherever
        /// both are offered, the window prefers the normalized one and falls back to the raw one.
        /// </summary>
        [JsonProperty("phone_raw")]
        public string PhoneRaw { get; set; }

        [JsonProperty("phone_norm")]
        public string PhoneNorm { get; set; }

        [JsonProperty("stats")]
        public CidLookupStats Stats { get; set; }

        /// <summary>
        /// Top-level list of recent calls. The analysis panel reads this list rather than
        /// Stats.RecentCalls.
        /// </summary>
        [JsonProperty("recentCalls")]
        public List<CidRecentCall> RecentCalls { get; set; }

        /// <summary>
        /// Candidate customers for the number. The window shows only the first entry, and an empty
        /// or missing list is handled as an unknown number.
        /// </summary>
        [JsonProperty("matches")]
        public List<CidLookupMatch> Matches { get; set; }
    }

    public class CidCustomerRefDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Nullable ids: when the key is absent from the reply they stay null rather than becoming
        /// 0.
        /// </summary>
        [JsonProperty("display_customer_id")]
        public int? DisplayCustomerId { get; set; }

        [JsonProperty("arge_customer_id")]
        public int? ArgeCustomerId { get; set; }

        [JsonProperty("full_name")]
        public string FullName { get; set; }
    }

    public class CidAddressSummary
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Ev, amele... gibi operasyonel etiket (DB enum).
        /// </summary>
        [JsonProperty("label")]
        public string Label { get; set; }

        /// <summary>
        /// Kullanıcı tanımlı ad (Ev, Ailem, Akrabam...).
        /// </summary>
        [JsonProperty("custom_label")]
        public string CustomLabel { get; set; }

        /// <summary>
        /// Backend'in hazır hesapladığı rozet (custom_label ?? label).
        /// </summary>
        [JsonProperty("badge")]
        public string Badge { get; set; }

        [JsonProperty("neighborhood")]
        public string Neighborhood { get; set; }

        [JsonProperty("street")]
        public string Street { get; set; }

        [JsonProperty("door_number")]
        public string DoorNumber { get; set; }

        [JsonProperty("full_address")]
        public string FullAddress { get; set; }

        /// <summary>
        /// Marks the default address. The window stars it in the address list and preselects it.
        /// </summary>
        [JsonProperty("is_default")]
        public bool IsDefault { get; set; }

        /// <summary>
        /// Lat and Lng are both nullable. The map is shown only when both are present and inside
        /// the valid degree ranges.
        /// </summary>
        [JsonProperty("lat")]
        public double? Lat { get; set; }

        [JsonProperty("lng")]
        public double? Lng { get; set; }
    }

    public class CidLastOrderItem
    {
        [JsonProperty("product_id")]
        public int ProductId { get; set; }

        [JsonProperty("product_name")]
        public string ProductName { get; set; }

        /// <summary>
        /// Decimal, so a fractional quantity such as 0.5 is kept exactly.
        /// </summary>
        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("line_total")]
        public decimal LineTotal { get; set; }
    }

    public class CidLastOrderSummary
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// "2025-11-30T14:23:00Z"
        /// </summary>
        [JsonProperty("delivered_at")]
        public string DeliveredAt { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }

        /// <summary>
        /// Discount, Paid and Balance may be null and then display as '-' in the last-order
        /// summary. Total always has a value.
        /// </summary>
        [JsonProperty("discount")]
        public decimal? Discount { get; set; }

        [JsonProperty("paid")]
        public decimal? Paid { get; set; }

        [JsonProperty("balance")]
        public decimal? Balance { get; set; }

        [JsonProperty("sale_type")]
        public string SaleType { get; set; }

        [JsonProperty("payment_type")]
        public string PaymentType { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }

        [JsonProperty("items")]
        public List<CidLastOrderItem> Items { get; set; }
    }

    public class CidLookupMatch
    {
        /// <summary>
        /// Score as sent by the server. The window takes the first match in list order and does not
        /// sort by this value.
        /// </summary>
        [JsonProperty("score")]
        public int Score { get; set; }

        [JsonProperty("matchedPhone")]
        public string MatchedPhone { get; set; }

        [JsonProperty("customer")]
        public CidCustomerSummary Customer { get; set; }

        [JsonProperty("phones")]
        public List<CidPhoneSummary> Phones { get; set; }

        [JsonProperty("addresses")]
        public List<CidAddressSummary> Addresses { get; set; }

        [JsonProperty("wallet")]
        public CidWalletSummary Wallet { get; set; }

        [JsonProperty("lastOrder")]
        public CidLastOrderSummary LastOrder { get; set; }

        [JsonProperty("preferredProducts")]
        public CidPreferredProductsDto PreferredProducts { get; set; }

        /// <summary>
        /// Free text. Any non-empty value is shown highlighted on the card, while null or blank
        /// means no deposit.
        /// </summary>
        [JsonProperty("deposit_summary")]
        public string DepositSummary { get; set; }
    }

    public class CidLookupStats
    {
        /// <summary>
        /// The counts are nullable and display as 0 when missing. Missed, rejected and busy are
        /// added together into one shown figure.
        /// </summary>
        [JsonProperty("totalCalls")]
        public int? TotalCalls { get; set; }

        [JsonProperty("answered")]
        public int? Answered { get; set; }

        [JsonProperty("missed")]
        public int? Missed { get; set; }

        [JsonProperty("rejected")]
        public int? Rejected { get; set; }

        [JsonProperty("busy")]
        public int? Busy { get; set; }

        /// <summary>
        /// Json.NET parses this key into a DateTime, and the window formats the result with
        /// ToLocalTime.
        /// </summary>
        [JsonProperty("lastCallAt")]
        public DateTime? LastCallAt { get; set; }

        [JsonProperty("lastStatus")]
        public string LastStatus { get; set; }

        /// <summary>
        /// Average call length in whole seconds. Only positive values are shown; zero or null shows
        /// a dash.
        /// </summary>
        [JsonProperty("avgDurationSec")]
        public int? AvgDurationSec { get; set; }

        [JsonProperty("recentCalls")]
        public List<CidRecentCall> RecentCalls { get; set; }
    }

    public class CidRecentCall
    {
        [JsonProperty("call_started_at")]
        public DateTime? CallStartedAt { get; set; }

        /// <summary>
        /// Only the exact value 'out' is shown as outgoing; any other value, including null, is
        /// shown as incoming.
        /// </summary>
        [JsonProperty("direction")]
        public string Direction { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("duration_sec")]
        public int? DurationSec { get; set; }

        /// <summary>
        /// Nullable long, so a missing id stays null.
        /// </summary>
        [JsonProperty("id")]
        public long? Id { get; set; }
    }

    /// <summary>
    /// One preferred product for each quick-order line (tube, picnic, water). A null entry leaves
    /// that line disabled.
    /// </summary>
    public class CidPreferredProductsDto
    {
        [JsonProperty("tube")]
        public CidPreferredProductDto Tube { get; set; }

        [JsonProperty("picnic")]
        public CidPreferredProductDto Picnic { get; set; }

        [JsonProperty("water")]
        public CidPreferredProductDto Water { get; set; }
    }

    public class CidPreferredProductDto
    {
        /// <summary>
        /// Must be greater than 0 for the matching quick-order line to be enabled.
        /// </summary>
        [JsonProperty("product_id")]
        public int ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Decimal, matching the order item quantities.
        /// </summary>
        [JsonProperty("last_quantity")]
        public decimal LastQuantity { get; set; }

        [JsonProperty("last_used_at")]
        public string LastUsedAt { get; set; }
    }
}

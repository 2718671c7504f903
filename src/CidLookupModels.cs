/*
 * Describes the caller-ID lookup reply as Newtonsoft-bound classes. CidLookupResponse holds the
 * raw and normalized phone, a list of matches, recent calls, call statistics and an optional debug
 * block, and each match nests a customer with phones, addresses, wallet, last order and preferred
 * products. Strings and lists start empty so absent keys leave usable defaults, while nested
 * objects other than Customer stay null until the JSON supplies them. Timestamps in the statistics
 * and in recent calls arrive as text, and JsonIgnore properties parse them on each read, returning
 * null instead of throwing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Elvalio.CidClient
{
    /// <summary>
    /// One customer found for the number. Customer is pre-created, so a match without that key
    /// still yields a summary with Id 0 and empty names.
    /// </summary>
    public class CidLookupMatch
    {
        [JsonProperty("customer")]
        public CidCustomerSummary Customer { get; set; } = new CidCustomerSummary();

        [JsonProperty("phones")]
        public List<CidPhoneSummary> Phones { get; set; } = new List<CidPhoneSummary>();

        [JsonProperty("addresses")]
        public List<CidAddressSummary> Addresses { get; set; } = new List<CidAddressSummary>();

        /// <summary>
        /// Wallet, LastOrder, DepositSummary and PreferredProducts have no initializer and remain
        /// null when the server omits them, so callers must null-check them before reading nested
        /// values.
        /// </summary>
        [JsonProperty("wallet")]
        public CidWalletSummary Wallet { get; set; }

        [JsonProperty("last_order")]
        public CidLastOrderSummary LastOrder { get; set; }

        [JsonProperty("deposit_summary")]
        public string DepositSummary { get; set; }

        [JsonProperty("preferred_products")]
        public CidPreferredProductsDto PreferredProducts { get; set; }
    }

    /// <summary>
    /// Used by both lookup matches and the order-history reply. DealerId is nullable, so a missing
    /// or null dealer_id stays null rather than becoming 0.
    /// </summary>
    public class CidCustomerSummary
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("dealer_id")]
        public int? DealerId { get; set; }

        [JsonProperty("customer_code")]
        public string CustomerCode { get; set; } = string.Empty;

        [JsonProperty("first_name")]
        public string FirstName { get; set; } = string.Empty;

        [JsonProperty("last_name")]
        public string LastName { get; set; } = string.Empty;

        /// <summary>
        /// FullName is read exactly as sent and is not rebuilt from FirstName and LastName.
        /// </summary>
        [JsonProperty("full_name")]
        public string FullName { get; set; } = string.Empty;
    }

    public class CidPhoneSummary
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; } = string.Empty;

        [JsonProperty("phone_norm")]
        public string PhoneNorm { get; set; } = string.Empty;

        [JsonProperty("phone_type")]
        public string PhoneType { get; set; } = string.Empty;

        [JsonProperty("is_default")]
        public bool IsDefault { get; set; }

        /// <summary>
        /// Returns Phone when it has visible characters and otherwise returns PhoneNorm, and never
        /// returns null. For example, a Phone of "  " with a null PhoneNorm yields an empty string.
        /// </summary>
        [JsonIgnore]
        public string PhoneNumber
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Phone))
                {
                    return Phone;
                }

                return PhoneNorm ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// One address record. Every text part defaults to empty, and Lat and Lng are nullable, so an
    /// address without coordinates can be told apart from one at 0,0.
    /// </summary>
    public class CidAddressSummary
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("is_default")]
        public bool IsDefault { get; set; }

        [JsonProperty("is_active")]
        public bool IsActive { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; } = string.Empty;

        [JsonProperty("type")]
        public string Type { get; set; } = string.Empty;

        [JsonProperty("badge")]
        public string Badge { get; set; } = string.Empty;

        [JsonProperty("full_address")]
        public string FullAddress { get; set; } = string.Empty;

        [JsonProperty("neighborhood")]
        public string Neighborhood { get; set; } = string.Empty;

        [JsonProperty("street")]
        public string Street { get; set; } = string.Empty;

        [JsonProperty("avenue")]
        public string Avenue { get; set; } = string.Empty;

        [JsonProperty("site_name")]
        public string SiteName { get; set; } = string.Empty;

        [JsonProperty("apartment_name")]
        public string ApartmentName { get; set; } = string.Empty;

        [JsonProperty("door_number")]
        public string DoorNumber { get; set; } = string.Empty;

        [JsonProperty("floor")]
        public string Floor { get; set; } = string.Empty;

        [JsonProperty("flat_number")]
        public string FlatNumber { get; set; } = string.Empty;

        [JsonProperty("address_description")]
        public string AddressDescription { get; set; } = string.Empty;

        [JsonProperty("internal_note")]
        public string InternalNote { get; set; } = string.Empty;

        [JsonProperty("lat")]
        public double? Lat { get; set; }

        [JsonProperty("lng")]
        public double? Lng { get; set; }
    }

    /// <summary>
    /// Both balance fields are nullable and independent. Nothing here converts between BalanceKr as
    /// a long and Balance as a decimal.
    /// </summary>
    public class CidWalletSummary
    {
        [JsonProperty("balance_kr")]
        public long? BalanceKr { get; set; }

        [JsonProperty("balance")]
        public decimal? Balance { get; set; }
    }

    /// <summary>
    /// Holds at most one product for each of the tube, picnic and water slots, and an unset slot is
    /// null.
    /// </summary>
    public class CidPreferredProductsDto
    {
        [JsonProperty("tube")]
        public CidProductSummary Tube { get; set; }

        [JsonProperty("picnic")]
        public CidProductSummary Picnic { get; set; }

        [JsonProperty("water")]
        public CidProductSummary Water { get; set; }
    }

    /// <summary>
    /// UrunTipi and KapKodu are copied verbatim as strings from urun_tipi and kap_kodu.
    /// </summary>
    public class CidProductSummary
    {
        [JsonProperty("product_id")]
        public int ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("urun_tipi")]
        public string UrunTipi { get; set; } = string.Empty;

        [JsonProperty("kap_kodu")]
        public string KapKodu { get; set; } = string.Empty;
    }

    /// <summary>
    /// Root of the lookup reply. Matches can hold several customers for one number, and it stays an
    /// empty list when the matches key is absent or holds an empty array.
    /// </summary>
    public class CidLookupResponse
    {
        [JsonProperty("phone_raw")]
        public string PhoneRaw { get; set; } = string.Empty;

        [JsonProperty("phone_norm")]
        public string PhoneNorm { get; set; } = string.Empty;

        [JsonProperty("matches")]
        public List<CidLookupMatch> Matches { get; set; } = new List<CidLookupMatch>();

        /// <summary>
        /// Debug and Stats have no default and are null unless the server includes them.
        /// </summary>
        [JsonProperty("debug")]
        public CidLookupDebug Debug { get; set; }

        [JsonProperty("recent_calls")]
        public List<CidRecentCall> RecentCalls { get; set; } = new List<CidRecentCall>();

        [JsonProperty("stats")]
        public CidLookupStats Stats { get; set; }
    }

    /// <summary>
    /// Optional diagnostic block. RowsFound is nullable, so a missing count reads as null rather
    /// than 0.
    /// </summary>
    public class CidLookupDebug
    {
        [JsonProperty("actor_id")]
        public int? ActorId { get; set; }

        [JsonProperty("actor_dealer_id")]
        public int? ActorDealerId { get; set; }

        [JsonProperty("actor_class")]
        public string ActorClass { get; set; } = string.Empty;

        [JsonProperty("rows_found")]
        public int? RowsFound { get; set; }

        [JsonProperty("normalized")]
        public string Normalized { get; set; } = string.Empty;
    }

    /// <summary>
    /// Unlike the order-history row, DeliveredAt is kept here as unparsed text. The money fields
    /// are nullable decimals, so an absent amount is not shown as zero.
    /// </summary>
    public class CidLastOrderSummary
    {
        [JsonProperty("id")]
        public int? Id { get; set; }

        [JsonProperty("delivered_at")]
        public string DeliveredAt { get; set; } = string.Empty;

        [JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        [JsonProperty("sale_type")]
        public string SaleType { get; set; } = string.Empty;

        [JsonProperty("payment_type")]
        public string PaymentType { get; set; } = string.Empty;

        [JsonProperty("total")]
        public decimal? Total { get; set; }

        [JsonProperty("discount")]
        public decimal? Discount { get; set; }

        [JsonProperty("paid")]
        public decimal? Paid { get; set; }

        [JsonProperty("balance")]
        public decimal? Balance { get; set; }

        [JsonProperty("is_campaign")]
        public bool IsCampaign { get; set; }

        /// <summary>
        /// Starts empty so a last order without an items key can still be enumerated.
        /// </summary>
        [JsonProperty("items")]
        public List<CidLastOrderItem> Items { get; set; } = new List<CidLastOrderItem>();

        [JsonProperty("note")]
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// The counters are nullable so an absent count differs from zero. The two timestamps are
    /// stored raw, and FirstCallAt and LastCallAt parse them on demand.
    /// </summary>
    public class CidLookupStats
    {
        [JsonProperty("total_calls")]
        public int? TotalCalls { get; set; }

        [JsonProperty("total_inbound")]
        public int? TotalInbound { get; set; }

        [JsonProperty("total_outbound")]
        public int? TotalOutbound { get; set; }

        [JsonProperty("answered")]
        public int? Answered { get; set; }

        [JsonProperty("missed")]
        public int? Missed { get; set; }

        [JsonProperty("rejected")]
        public int? Rejected { get; set; }

        [JsonProperty("busy")]
        public int? Busy { get; set; }

        [JsonProperty("first_call_at")]
        public string FirstCallAtRaw { get; set; } = string.Empty;

        [JsonProperty("last_call_at")]
        public string LastCallAtRaw { get; set; } = string.Empty;

        /// <summary>
        /// Parses LastCallAtRaw with the current culture, because the provider is null, and with
        /// AssumeLocal. Text without an offset is taken as local time, and text with an offset is
        /// converted to local time. Empty, whitespace or unparseable text gives null, and the parse
        /// runs again on every read.
        /// </summary>
        [JsonIgnore]
        public DateTime? LastCallAt
        {
            get
            {
                if (string.IsNullOrWhiteSpace(LastCallAtRaw))
                {
                    return null;
                }

                if (DateTime.TryParse(LastCallAtRaw, null, DateTimeStyles.AssumeLocal, out var parsed))
                {
                    return parsed;
                }

                return null;
            }
        }

        /// <summary>
        /// Uses the same parsing rules as LastCallAt, applied to FirstCallAtRaw.
        /// </summary>
        [JsonIgnore]
        public DateTime? FirstCallAt
        {
            get
            {
                if (string.IsNullOrWhiteSpace(FirstCallAtRaw))
                {
                    return null;
                }

                if (DateTime.TryParse(FirstCallAtRaw, null, DateTimeStyles.AssumeLocal, out var parsed))
                {
                    return parsed;
                }

                return null;
            }
        }

        [JsonProperty("avg_duration_sec")]
        public int? AvgDurationSec { get; set; }

        [JsonProperty("last_status")]
        public string LastStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// One prior call. Id is a nullable long, wider than the int ids used elsewhere in these
    /// models.
    /// </summary>
    public class CidRecentCall
    {
        [JsonProperty("id")]
        public long? Id { get; set; }

        [JsonProperty("direction")]
        public string Direction { get; set; } = string.Empty;

        [JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        [JsonProperty("call_started_at")]
        public string CallStartedAtRaw { get; set; } = string.Empty;

        [JsonProperty("call_ended_at")]
        public string CallEndedAtRaw { get; set; } = string.Empty;

        /// <summary>
        /// Taken from the server as sent, and not derived here from the start and end times.
        /// </summary>
        [JsonProperty("duration_sec")]
        public int? DurationSec { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; } = string.Empty;

        /// <summary>
        /// Parses CallStartedAtRaw the same way as the statistics timestamps: current culture,
        /// AssumeLocal, null on blank or invalid text, and recomputed on each read. Because the
        /// culture decides day and month order, the same ambiguous numeric date can be read
        /// differently under different regional settings.
        /// </summary>
        [JsonIgnore]
        public DateTime? CallStartedAt
        {
            get
            {
                if (string.IsNullOrWhiteSpace(CallStartedAtRaw))
                {
                    return null;
                }

                if (DateTime.TryParse(CallStartedAtRaw, null, DateTimeStyles.AssumeLocal, out var parsed))
                {
                    return parsed;
                }

                return null;
            }
        }

        /// <summary>
        /// Uses the same parsing as CallStartedAt, applied to CallEndedAtRaw, so a missing end time
        /// yields null.
        /// </summary>
        [JsonIgnore]
        public DateTime? CallEndedAt
        {
            get
            {
                if (string.IsNullOrWhiteSpace(CallEndedAtRaw))
                {
                    return null;
                }

                if (DateTime.TryParse(CallEndedAtRaw, null, DateTimeStyles.AssumeLocal, out var parsed))
                {
                    return parsed;
                }

                return null;
            }
        }
    }

    /// <summary>
    /// One line of the last order. Quantity is a nullable decimal, so fractional or absent
    /// quantities pass through, and LineTotal is taken as sent rather than computed from Quantity
    /// and UnitPrice.
    /// </summary>
    public class CidLastOrderItem
    {
        [JsonProperty("product_id")]
        public int? ProductId { get; set; }

        [JsonProperty("product_name")]
        public string ProductName { get; set; } = string.Empty;

        [JsonProperty("qty")]
        public decimal? Quantity { get; set; }

        [JsonProperty("unit_price")]
        public decimal? UnitPrice { get; set; }

        [JsonProperty("line_total")]
        public decimal? LineTotal { get; set; }

        [JsonProperty("is_campaign")]
        public bool IsCampaign { get; set; }
    }
}

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elvalio.CidClient.Stubs
{
    /// <summary>Contents of data.json: the back office's records that the stand-in serves.</summary>
    public class StubData
    {
        [JsonProperty("device_token")]
        public string DeviceToken { get; set; } = "";

        [JsonProperty("dealers")]
        public List<CidDealerPersonelDto> Dealers { get; set; } = new List<CidDealerPersonelDto>();

        [JsonProperty("products")]
        public List<CidProductSummary> Products { get; set; } = new List<CidProductSummary>();

        [JsonProperty("customers")]
        public List<StubCustomer> Customers { get; set; } = new List<StubCustomer>();
    }

    /// <summary>
    /// A customer's record. Its preferred_products name only the product ids; the lookup fills in
    /// the rest from the product list and computes last_order from the orders.
    /// </summary>
    public class StubCustomer : CidLookupMatch
    {
        [JsonProperty("orders")]
        public List<StubOrder> Orders { get; set; } = new List<StubOrder>();
    }

    public class StubOrder
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("order_no")]
        public string OrderNo { get; set; }

        [JsonProperty("delivered_at")]
        public System.DateTimeOffset? DeliveredAt { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("sale_type")]
        public string SaleType { get; set; }

        [JsonProperty("payment_type")]
        public string PaymentType { get; set; }

        [JsonProperty("discount")]
        public decimal Discount { get; set; }

        [JsonProperty("paid")]
        public decimal Paid { get; set; }

        [JsonProperty("address_id")]
        public int AddressId { get; set; }

        [JsonProperty("personel_id")]
        public int? PersonelId { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }

        [JsonProperty("items")]
        public List<StubOrderItem> Items { get; set; } = new List<StubOrderItem>();
    }

    public class StubOrderItem
    {
        [JsonProperty("product_id")]
        public int ProductId { get; set; }

        [JsonProperty("qty")]
        public decimal Qty { get; set; }

        [JsonProperty("unit_price")]
        public decimal UnitPrice { get; set; }
    }
}

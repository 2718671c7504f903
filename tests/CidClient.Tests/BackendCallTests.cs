/*
 * Checks the client's back-office calls against a local TestBackend. Each test gives the backend a
 * handler that returns a status and body, then builds a client pointed at its BaseUrl and calls
 * one client method. It then checks the recorded Requests for method, path, query, headers and
 * JSON body, and checks how the answer was mapped. An error status, a non-JSON body, an
 * unreachable host or a missing token must come back as a not-ok result or an empty list. A blank
 * or relative address is the only case that throws, and it does so when the client is built.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elvalio.CidClient.Tests
{
    public class BackendCallTests
    {
        [Fact]
        public async Task CustomerOrders_AsksByCustomerAndReturnsRows()
        {
            // These row keys (delivered_at_h, qty, personel) are the ones the client must map to
            // DeliveredAtText, TotalQty and DelivererName.
            using var server = new TestBackend(r => (200, """
                {"ok":true,"customer":{"id":7,"full_name":"Ayşe Yılmaz"},
                 "orders":[{"id":90,"order_no":"S-90","delivered_at_h":"01.12.2026 10:00","products_text":"Tüp 12 kg × 2",
                            "qty":2,"total":300,"paid":280,"personel":"Ali","dealer":"Merkez Bayi"}]}
                """));
            using var client = TestBackend.Client(server.BaseUrl);

            var resp = await client.GetCustomerOrdersAsync(7);

            var request = Assert.Single(server.Requests);
            Assert.Equal(("GET", "/api/cid/customer-orders", "?customer_id=7"), (request.Method, request.Path, request.Query));
            Assert.True(resp.Ok);
            var row = Assert.Single(resp.Orders);
            Assert.Equal(("S-90", "01.12.2026 10:00", 2, 300m, 280m), (row.OrderNo, row.DeliveredAtText, row.TotalQty, row.Total, row.Paid));
            // ProductNameOnly must drop the trailing quantity from products_text, so "Tüp 12 kg ×
            // 2" gives "Tüp 12 kg".
            Assert.Equal("Tüp 12 kg", row.ProductNameOnly);
            Assert.Equal("Ali", row.DelivererName);
        }

        /// <summary>
        /// An ok:true in the body must not outweigh an error status. A 404 still comes back not ok
        /// but takes its message from the body. A 500 with no message falls back to "HTTP 500". A
        /// 200 that is not JSON gives a message starting with the parse-error text.
        /// </summary>
        [Theory]
        [InlineData(404, "{\"ok\":true,\"message\":\"Müşteri yok\"}", "Müşteri yok")]
        [InlineData(500, "{\"ok\":true}", "HTTP 500")]
        [InlineData(200, "<html>", "JSON parse hatası:")]
        public async Task CustomerOrders_ErrorsComeBackNotOk(int status, string body, string messageStart)
        {
            using var server = new TestBackend(r => (status, body));
            using var client = TestBackend.Client(server.BaseUrl);

            var resp = await client.GetCustomerOrdersAsync(7);

            Assert.False(resp.Ok);
            Assert.StartsWith(messageStart, resp.Message);
        }

        [Fact]
        public async Task CustomerOrders_UnreachableServer_ComesBackNotOk()
        {
            // No server is started on the port from FreePort, so the request fails at connection.
            // Only the presence of a message is checked, not its wording.
            using var client = TestBackend.Client($"http://127.0.0.1:{TestBackend.FreePort()}/");

            var resp = await client.GetCustomerOrdersAsync(7);

            Assert.False(resp.Ok);
            Assert.False(string.IsNullOrWhiteSpace(resp.Message));
        }

        [Fact]
        public async Task LinkPhone_PostsCustomerAndNumber()
        {
            using var server = new TestBackend(r => (200, "{\"ok\":true,\"message\":\"Bağlandı\"}"));
            using var client = TestBackend.Client(server.BaseUrl);

            bool ok = await client.LinkPhoneAsync(7, "905551112233", false);

            Assert.True(ok);
            var request = Assert.Single(server.Requests);
            Assert.Equal(("POST", "/api/cid/link-phone"), (request.Method, request.Path));
            // Parsed JSON is compared rather than text, so key order and spacing don't matter.
            // Every key must still be there: the omitted label goes out as an explicit null and
            // makePrimary as false, all in camelCase unlike the quick-order body.
            Assert.True(JToken.DeepEquals(
                JObject.Parse("{\"customerId\":7,\"phone\":\"905551112233\",\"label\":null,\"makePrimary\":false}"),
                JObject.Parse(request.Body)));
        }

        /// <summary>
        /// Success needs both a 2xx status and ok:true, so ok:false on a 200 and ok:true on a 422
        /// each give false.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"ok\":false}")]
        [InlineData(422, "{\"ok\":true}")]
        public async Task LinkPhone_RefusedOrErrorStatus_IsFalse(int status, string body)
        {
            using var server = new TestBackend(r => (status, body));
            using var client = TestBackend.Client(server.BaseUrl);

            Assert.False(await client.LinkPhoneAsync(7, "905551112233", true));
        }

        [Fact]
        public async Task QuickOrder_PostsSnakeCaseRequestAndReturnsDraft()
        {
            using var server = new TestBackend(r => (200,
                "{\"ok\":true,\"message\":\"Taslak oluşturuldu\",\"draft\":{\"id\":5,\"uuid\":\"u-5\",\"status\":\"draft\",\"sales_channel\":\"cid\"}}"));
            using var client = TestBackend.Client(server.BaseUrl, "tok-1");
            var request = new CidQuickOrderRequest
            {
                AddressId = 11,
                Items = { new CidQuickOrderItemDto { ProductId = 3, Qty = 2 } },
                Meta = new CidQuickOrderMetaDto { CallerPhone = "905550000000", CidLogId = 42, PersonelId = 8 }
            };

            var resp = await client.SendQuickOrderAsync(request);

            var sent = Assert.Single(server.Requests);
            Assert.Equal(("POST", "/api/cid/quick-order"), (sent.Method, sent.Path));
            // The token passed when the client is built must reach the server as a Bearer
            // Authorization header.
            Assert.Equal("Bearer tok-1", sent.Headers["Authorization"]);
            var body = JObject.Parse(sent.Body);
            Assert.Equal(11, (int)body["address_id"]!);
            Assert.Equal((3, 2m), ((int)body["items"]![0]!["product_id"]!, (decimal)body["items"]![0]!["qty"]!));
            var meta = body["meta"]!;
            // The request set no Source, yet "cid" is expected in meta.source, so the client must
            // fill it in when sending.
            Assert.Equal(("905550000000", 42, "cid", 8),
                ((string)meta["caller_phone"]!, (int)meta["cid_log_id"]!, (string)meta["source"]!, (int)meta["personel_id"]!));
            Assert.True(resp.Ok);
            // Draft.Id is compared as a long (5L), so the id is read as a 64-bit number.
            Assert.Equal((5L, "u-5", "draft"), (resp.Draft.Id, resp.Draft.Uuid, resp.Draft.Status));
        }

        [Fact]
        public async Task QuickOrder_WithoutToken_SendsNothing()
        {
            using var server = new TestBackend(r => (200, "{\"ok\":true}"));
            using var client = TestBackend.Client(server.BaseUrl);

            // Without a token the client must refuse before any network call, which is why
            // Requests stays empty and the exact message is checked.
            var resp = await client.SendQuickOrderAsync(new CidQuickOrderRequest());

            Assert.Empty(server.Requests);
            Assert.Equal((false, "DeviceToken ayarlı değil."), (resp.Ok, resp.Message));
        }

        [Fact]
        public async Task QuickOrder_ErrorStatus_AnswersCodeAndBody()
        {
            using var server = new TestBackend(r => (422, "{\"ok\":false,\"message\":\"Adres bulunamadı.\"}"));
            using var client = TestBackend.Client(server.BaseUrl, "tok-1");

            var resp = await client.SendQuickOrderAsync(new CidQuickOrderRequest());

            // Unlike the customer-orders call, the error message here is "HTTP " plus the code and
            // the raw body, not the body's own message field.
            Assert.Equal((false, "HTTP 422: {\"ok\":false,\"message\":\"Adres bulunamadı.\"}"), (resp.Ok, resp.Message));
        }

        [Fact]
        public async Task Personels_ReturnsDealersWithPersonnel()
        {
            using var server = new TestBackend(r => (200,
                "{\"dealers\":[{\"id\":1,\"name\":\"Merkez Bayi\",\"personels\":[{\"id\":8,\"name\":\"Ali\",\"dealer_id\":1}]}]}"));
            using var client = TestBackend.Client(server.BaseUrl);

            var dealers = await client.GetPersonelsAsync();

            Assert.Equal("/api/cid/personels", Assert.Single(server.Requests).Path);
            var dealer = Assert.Single(dealers);
            Assert.Equal("Merkez Bayi", dealer.Name);
            Assert.Equal((8, "Ali"), (dealer.Personels[0].Id, dealer.Personels[0].Name));
        }

        [Fact]
        public async Task Personels_ErrorStatus_GivesEmptyList()
        {
            using var server = new TestBackend(r => (401, "{\"ok\":false}"));
            using var client = TestBackend.Client(server.BaseUrl);

            // A 401 gives an empty list, not null and not an exception.
            Assert.Empty(await client.GetPersonelsAsync());
        }

        [Fact]
        public void Client_RefusesBlankOrRelativeAddress()
        {
            // Whitespace is rejected with a plain ArgumentException.
            Assert.Throws<ArgumentException>(() => TestBackend.Client("  "));
            // A relative address fails inside Uri parsing, so the ArgumentException carries the
            // UriFormatException as its inner exception.
            var relative = Assert.Throws<ArgumentException>(() => TestBackend.Client("api/cid"));
            Assert.IsType<UriFormatException>(relative.InnerException);
        }
    }
}

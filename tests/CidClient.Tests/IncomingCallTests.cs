/*
 * Drives the client's incoming-call handling against a TestBackend that answers /api/cid/log and
 * /api/cid/lookup differently by path. A handled call must first post a log entry and then GET the
 * lookup with the same digits-only number. It reports through two events: LookupCompleted with a
 * success flag and the body, and CidLookupParsed with the parsed response or null. The tests fix
 * the order of the two requests and the guard on short numbers. They also cover failure reporting
 * for HTML, an error status and an unreachable host, and how LastCidLogId follows the outcome of
 * the latest log post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elvalio.CidClient.Tests
{
    public class IncomingCallTests
    {
        /// <summary>
        /// The sample holds the cases the parser must handle. These are a phone with an empty phone
        /// string, an address with no coordinates, addresses labelled by badge or by label, a
        /// wallet with only a balance, and preferred_products without picnic.
        /// </summary>
        private const string LookupBody = """
            {"phone_raw":"05550000000","phone_norm":"905550000000",
             "matches":[{
               "customer":{"id":7,"customer_code":"C-7","full_name":"Ayşe Yılmaz"},
               "phones":[{"id":1,"phone":"0555 000 00 00","phone_norm":"905550000000","is_default":true},
                         {"id":2,"phone":"","phone_norm":"905320000000"}],
               "addresses":[{"id":11,"badge":"Ev","neighborhood":"Merkez","is_default":true,"lat":41.01,"lng":28.97},
                            {"id":12,"label":"İş"}],
               "wallet":{"balance":125.50},
               "last_order":{"id":90,"total":300,"discount":20,"paid":280,"balance":0,
                             "items":[{"product_id":3,"product_name":"Tüp 12 kg","qty":2,"line_total":300}]},
               "deposit_summary":"2 adet tüp emanet",
               "preferred_products":{"tube":{"product_id":3,"name":"Tüp 12 kg"},"water":{"product_id":5,"name":"Su 19 L"}}}],
             "recent_calls":[{"id":4,"direction":"inbound","status":"ringing","call_started_at":"2026-12-01T09:00:00Z"}],
             "stats":{"total_calls":4,"answered":2,"missed":1,"busy":1,"avg_duration_sec":45,"last_status":"ringing"}}
            """;

        [Fact]
        public async Task IncomingCall_LogsDigitsThenLooksUpAndParsesCustomer()
        {
            // The handler answers by path, so the log post gets a 201 with id 42 and every other
            // request gets the lookup sample.
            using var server = new TestBackend(r => r.Path == "/api/cid/log"
                ? (201, "{\"id\":42,\"status\":\"ringing\"}")
                : (200, LookupBody));
            using var client = TestBackend.Client(server.BaseUrl, "tok-1");

            (bool Ok, string? Body)? completed = null;
            CidLookupResponse? parsed = null;
            client.LookupCompleted += (ok, body) => completed = (ok, body);
            client.CidLookupParsed += p => parsed = p;

            // The number has spaces, but both requests must carry it as digits only, 05550000000.
            // The third argument becomes the log's note.
            await client.HandleIncomingCallAsync("0555 000 00 00", null!, "MANUAL TEST");

            Assert.Equal(2, server.Requests.Count);
            Assert.All(server.Requests, r => Assert.Equal("Bearer tok-1", r.Headers["Authorization"]));
            // The log post must come before the lookup: index 0 is the log and index 1 the lookup.
            var log = server.Requests[0];
            Assert.Equal(("POST", "/api/cid/log"), (log.Method, log.Path));
            var logBody = JObject.Parse(log.Body);
            Assert.Equal("05550000000", (string?)logBody["phone"]);
            Assert.Equal("inbound", (string?)logBody["direction"]);
            Assert.Equal("ringing", (string?)logBody["status"]);
            Assert.Equal("MANUAL TEST", (string?)logBody["note"]);
            var lookup = server.Requests[1];
            Assert.Equal(("GET", "/api/cid/lookup", "?phone=05550000000"), (lookup.Method, lookup.Path, lookup.Query));
            // LookupCompleted must get the body exactly as received. LastCidLogId takes the id 42
            // from the log's 201 answer.
            Assert.Equal((true, LookupBody), completed);
            Assert.Equal(42, client.LastCidLogId);

            var match = Assert.Single(parsed!.Matches);
            Assert.Equal("Ayşe Yılmaz", match.Customer.FullName);
            // The second phone has an empty phone string, so PhoneNumber falls back to its
            // phone_norm and reads 905320000000.
            Assert.Equal(new[] { "0555 000 00 00", "905320000000" }, match.Phones.Select(p => p.PhoneNumber));
            Assert.Equal((41.01, 28.97), (match.Addresses[0].Lat!.Value, match.Addresses[0].Lng!.Value));
            // The second address gave no lat or lng, and those must stay null rather than become
            // 0.
            Assert.Null(match.Addresses[1].Lat);
            Assert.Equal(125.50m, match.Wallet.Balance);
            Assert.Equal(280m, match.LastOrder.Paid);
            Assert.Equal(("Tüp 12 kg", 2m), (match.LastOrder.Items[0].ProductName, match.LastOrder.Items[0].Quantity!.Value));
            Assert.Equal((3, 5), (match.PreferredProducts.Tube.ProductId, match.PreferredProducts.Water.ProductId));
            // A preferred slot missing from the JSON must parse as null, here picnic.
            Assert.Null(match.PreferredProducts.Picnic);
            Assert.Equal("2 adet tüp emanet", match.DepositSummary);
            // Stats fields are nullable, so each is read through Value: 4 calls, 2 answered, 45
            // seconds on average.
            Assert.Equal((4, 2, 45), (parsed.Stats.TotalCalls!.Value, parsed.Stats.Answered!.Value, parsed.Stats.AvgDurationSec!.Value));
            Assert.Equal("inbound", Assert.Single(parsed.RecentCalls).Direction);
        }

        [Fact]
        public async Task IncomingCall_FewerThanSixDigits_SendsNothing()
        {
            using var server = new TestBackend(r => (200, "{}"));
            using var client = TestBackend.Client(server.BaseUrl);
            bool raised = false;
            client.LookupCompleted += (ok, body) => raised = true;
            client.CidLookupParsed += p => raised = true;

            // "+90-12" has four digits, fewer than six, so no request goes out and neither event
            // fires.
            await client.HandleIncomingCallAsync("+90-12", null!);

            Assert.Empty(server.Requests);
            Assert.False(raised);
        }

        /// <summary>
        /// An HTML page must be detected even after leading whitespace and reported with a null
        /// body. An error status passes its body on. Both cases leave the parsed result null.
        /// </summary>
        [Theory]
        [InlineData(200, "  <!DOCTYPE html><html><body>Giriş</body></html>", false)]
        [InlineData(500, "{\"ok\":false,\"message\":\"hata\"}", true)]
        public async Task IncomingCall_HtmlOrErrorLookup_FailsWithoutParse(int status, string body, bool bodyPassedOn)
        {
            using var server = new TestBackend(r => r.Path == "/api/cid/log" ? (201, "{\"id\":1}") : (status, body));
            using var client = TestBackend.Client(server.BaseUrl);
            (bool Ok, string? Body)? completed = null;
            // parsed starts as a non-null object, so the final Assert.Null proves the event fired
            // with null rather than never firing.
            CidLookupResponse? parsed = new CidLookupResponse();
            client.LookupCompleted += (ok, b) => completed = (ok, b);
            client.CidLookupParsed += p => parsed = p;

            await client.HandleIncomingCallAsync("05550000000", null!);

            Assert.Equal((false, bodyPassedOn ? body : null), completed);
            Assert.Null(parsed);
        }

        [Fact]
        public async Task IncomingCall_FailedLogPost_StillLooksUpAndClearsLogId()
        {
            // Each HandleIncomingCallAsync uses up one log answer in order. The first call stores
            // 42 and the 500 clears it. The third call stores 43, and the last entry clears it
            // again.
            var logAnswers = new Queue<(int, string)>(new[]
            {
                (201, "{\"id\":42}"), (500, "{\"ok\":false}"), (201, "{\"id\":43}"), (-201, "{")
            });
            using var server = new TestBackend(r => r.Path == "/api/cid/log"
                ? logAnswers.Dequeue()
                : (200, "{\"matches\":[]}"));
            using var client = TestBackend.Client(server.BaseUrl);
            bool? lookupOk = null;
            client.LookupCompleted += (ok, b) => lookupOk = ok;

            await client.HandleIncomingCallAsync("05550000000", null!);
            Assert.Equal(42, client.LastCidLogId);
            await client.HandleIncomingCallAsync("05550000000", null!);

            // Four requests means two log posts and two lookups. Index 3 shows that the lookup
            // still went out after the failed log post.
            Assert.Equal(4, server.Requests.Count);
            Assert.Equal("/api/cid/lookup", server.Requests[3].Path);
            Assert.True(lookupOk);
            // After the failed log post LastCidLogId is null, not the 42 left from the previous
            // call.
            Assert.Null(client.LastCidLogId);

            // A log post that fails on the network clears the id too.
            await client.HandleIncomingCallAsync("05550000000", null!);
            Assert.Equal(43, client.LastCidLogId);
            // Resetting lookupOk makes the next check depend on the fourth call, not on the
            // earlier true.
            lookupOk = null;
            await client.HandleIncomingCallAsync("05550000000", null!);

            // ^1 is the last recorded request, which must be the lookup made after the failing log
            // post.
            Assert.Equal("/api/cid/lookup", server.Requests[^1].Path);
            Assert.True(lookupOk);
            Assert.Null(client.LastCidLogId);
        }

        [Fact]
        public async Task IncomingCall_UnreachableServer_ReportsMessage()
        {
            using var client = TestBackend.Client($"http://127.0.0.1:{TestBackend.FreePort()}/");
            (bool Ok, string? Body)? completed = null;
            CidLookupResponse? parsed = new CidLookupResponse();
            client.LookupCompleted += (ok, b) => completed = (ok, b);
            client.CidLookupParsed += p => parsed = p;

            await client.HandleIncomingCallAsync("05550000000", null!);

            // With no server the lookup reports false and puts a non-blank error text where the
            // body would go, and the parse event gives null.
            Assert.False(completed!.Value.Ok);
            Assert.False(string.IsNullOrWhiteSpace(completed.Value.Body));
            Assert.Null(parsed);
        }
    }
}

using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elvalio.CidClient.Tests
{
    public class IncomingCallTests
    {
        private const string LookupBody =
            "{\"phone_raw\":\"05550000000\",\"phone_norm\":\"905550000000\"," +
            "\"matches\":[{\"customer\":{\"id\":7,\"full_name\":\"Ayşe Yılmaz\"}}]}";

        [Fact]
        public async Task IncomingCall_LogsDigitsThenLooksUpAndParsesCustomer()
        {
            using var server = new TestBackend(r => r.Path == "/api/cid/log"
                ? (201, "{\"id\":42,\"status\":\"ringing\"}")
                : (200, LookupBody));
            using var client = new CidBackendClient(new CidSettings { ApiBaseUrl = server.BaseUrl });

            (bool Ok, string? Body)? completed = null;
            CidLookupResponse? parsed = null;
            client.LookupCompleted += (ok, body) => completed = (ok, body);
            client.CidLookupParsed += p => parsed = p;

            await client.HandleIncomingCallAsync("0555 000 00 00", null!);

            Assert.Equal(2, server.Requests.Count);
            Assert.Equal("POST", server.Requests[0].Method);
            Assert.Equal("/api/cid/log", server.Requests[0].Path);
            Assert.Equal("05550000000", (string?)JObject.Parse(server.Requests[0].Body)["phone"]);
            Assert.Equal("GET", server.Requests[1].Method);
            Assert.Equal("/api/cid/lookup", server.Requests[1].Path);
            Assert.Equal("?phone=05550000000", server.Requests[1].Query);
            Assert.Equal((true, LookupBody), completed);
            Assert.Equal("Ayşe Yılmaz", parsed!.Matches[0].Customer.FullName);
            Assert.Equal(42, client.LastCidLogId);
        }
    }
}

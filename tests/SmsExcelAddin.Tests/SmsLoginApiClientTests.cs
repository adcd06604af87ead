using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SmsExcelAddin.Api;
using SmsLoginServer;
using Xunit;

namespace SmsExcelAddin.Tests
{
    /// <summary>
    /// Each test gets its own gateway stand-in on a free loopback port, with the accounts that
    /// ship beside it, and points the client at it through SMSLOGIN_API_URL.
    /// </summary>
    public class SmsLoginApiClientTests : IDisposable
    {
        private readonly Gateway _gateway;
        /// <summary>
        /// The client is built before the constructor sets SMSLOGIN_API_URL, and the last test
        /// changes the variable later still, so the client reads the address at each call rather
        /// than at construction.
        /// </summary>
        private readonly SmsLoginApiClient _client = new SmsLoginApiClient();

        public SmsLoginApiClientTests()
        {
            int port = FreePort();
            // The demo account starts with 50 credits and has sender IDs SMSDEM and ALERTS. The
            // empty account has no sender IDs.
            _gateway = new Gateway(Gateway.LoadAccounts(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json")));
            _gateway.Start(port);
            Environment.SetEnvironmentVariable("SMSLOGIN_API_URL", $"http://127.0.0.1:{port}/v3/api.php");
        }

        public void Dispose()
        {
            _gateway.Stop();
            // Setting the variable to null removes it, so it does not outlive this test.
            Environment.SetEnvironmentVariable("SMSLOGIN_API_URL", null);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port. Stopping the probe frees that port for the
            // gateway to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task LoginGivesCreditsOrRejectsTheKey()
        {
            var accepted = await _client.LoginAsync("demo", "demo-key-123");
            var rejected = await _client.LoginAsync("demo", "wrong-key");

            Assert.False(accepted.IsError);
            // Credits stay the string that the gateway put in its one-field reply.
            Assert.Equal("50", accepted.Credits);
            Assert.True(rejected.IsError);
            // A wrong key does not throw here. The gateway's error text comes back in Error.
            Assert.Equal("Invalid Credentials", rejected.Error);
        }

        [Fact]
        public async Task SenderIdsAndTemplatesLoadForTheAccount()
        {
            var senderIds = await _client.GetSenderIdsAsync("demo", "demo-key-123");
            var templates = await _client.GetTemplatesAsync("demo", "demo-key-123");

            // The gateway sends the IDs as one comma-joined string, "SMSDEM,ALERTS", and the
            // client splits it into entries in the same order.
            Assert.Equal(new[] { "SMSDEM", "ALERTS" }, senderIds.Select(s => s.SenderId));
            Assert.Equal(2, templates.Count);
            var first = templates[0];
            Assert.Equal("1", first.Sno);
            Assert.Equal("Payment reminder", first.Name);
            Assert.Equal("Dear ##Name##, your payment of Rs {#var#} is due on {#var#}.", first.Message);
            Assert.Equal("1107160000000000001", first.TemplateId);
            Assert.Equal("SMSDEM", first.SenderId);
            // The gateway's "Gen on" key lands in GeneratedOn.
            Assert.Equal("2026-01-05 10:30:00", first.GeneratedOn);
            // An account with none gets an empty list, not the answer's text as names.
            Assert.Empty(await _client.GetSenderIdsAsync("empty", "empty-key-456"));
        }

        [Fact]
        public async Task ListsWithAWrongKeyThrow()
        {
            // Unlike LoginAsync, the list calls throw when the credentials are rejected.
            await Assert.ThrowsAsync<SmsLoginApiException>(() => _client.GetSenderIdsAsync("demo", "wrong-key"));
            await Assert.ThrowsAsync<SmsLoginApiException>(() => _client.GetTemplatesAsync("demo", "wrong-key"));
        }

        [Fact]
        public async Task SendsShareOneCampaignAndUseCredits()
        {
            // With no campaign ID given, the gateway makes a new one. The second send reuses it
            // and adds a ddMMyyyyHHmm schedule. The third has a five-digit number, which the
            // gateway's ten-digit check refuses.
            var first = await _client.SendSmsAsync("demo", "demo-key-123", "9876543210", "SMSDEM", "Dear Asha", "1107160000000000001");
            var second = await _client.SendSmsAsync("demo", "demo-key-123", "9123456780", "SMSDEM", "Dear Ravi", "1107160000000000001", first.CampaignId, "251220261030");
            var refused = await _client.SendSmsAsync("demo", "demo-key-123", "12345", "SMSDEM", "Dear Meera", "1107160000000000001", first.CampaignId);

            Assert.False(string.IsNullOrEmpty(first.CampaignId));
            Assert.Equal(first.CampaignId, second.CampaignId);
            Assert.True(refused.IsError);
            Assert.Equal("Invalid Mobile Number", refused.Error);
            // 50 credits less the two accepted sends gives 48. The refused send costs nothing,
            // because the gateway checks the number before it takes a credit.
            Assert.Equal("48", (await _client.LoginAsync("demo", "demo-key-123")).Credits);
        }

        [Fact]
        public async Task AnAddressWhereNothingListensThrows()
        {
            // Nothing listens on a newly freed port, so the failed connection must reach the
            // caller as SmsLoginApiException.
            Environment.SetEnvironmentVariable("SMSLOGIN_API_URL", $"http://127.0.0.1:{FreePort()}/v3/api.php");

            await Assert.ThrowsAsync<SmsLoginApiException>(() => _client.LoginAsync("demo", "demo-key-123"));
        }
    }
}

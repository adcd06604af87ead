// Stand-in for the SMS gateway's v3 HTTP API, which can't be had here: it answers the add-in's
// sign-in, sender-ID list, template list and send calls from accounts read out of a data file.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SmsLoginServer
{
    public class Account
    {
        public string Username { get; set; }
        public string ApiKey { get; set; }
        public int Credits { get; set; }
        public List<string> SenderIds { get; set; } = new List<string>();

        /// <summary>
        /// Kept as read, with the gateway's own keys (Sno, Name, Message, Template_id, Senderid,
        /// "Gen on").
        /// </summary>
        public JArray Templates { get; set; } = new JArray();
    }

    /// <summary>
    /// Credits and campaigns live in memory while it runs, so a restart starts from the file again.
    /// </summary>
    public class Gateway
    {
        private static readonly Regex TenDigits = new Regex("^[0-9]{10}$");
        private static readonly Regex TwelveDigits = new Regex("^[0-9]{12}$");

        private readonly Dictionary<string, Account> _accounts;
        private readonly object _lock = new object();
        private HttpListener _listener;
        private int _lastCampaign;

        public Gateway(IEnumerable<Account> accounts)
        {
            _accounts = accounts.ToDictionary(a => a.Username);
        }

        public static List<Account> LoadAccounts(string path)
        {
            return JsonConvert.DeserializeObject<List<Account>>(File.ReadAllText(path));
        }

        /// <summary>
        /// Answers every path on 127.0.0.1 at the given port, on a thread of its own.
        /// </summary>
        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                byte[] body = Encoding.UTF8.GetBytes(Answer(context.Request.QueryString));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The call is told by its query parameters: senderid-list=1, template-list=1, mobile (a
        /// send), or username and apikey alone (sign-in).
        /// </summary>
        public string Answer(NameValueCollection query)
        {
            lock (_lock)
            {
                if (!_accounts.TryGetValue(query["username"] ?? string.Empty, out Account account) || account.ApiKey != query["apikey"])
                    return Reply("Error", "Invalid Credentials");

                if (query["senderid-list"] == "1")
                    return Reply("senderid-list", string.Join(",", account.SenderIds));

                // The gateway sends this list in single quotes, which the client turns back into JSON.
                if (query["template-list"] == "1")
                    return account.Templates.ToString(Formatting.None).Replace('"', '\'');

                if (query["mobile"] == null)
                    return Reply("Credits", account.Credits.ToString());

                return Send(account, query);
            }
        }

        private string Send(Account account, NameValueCollection query)
        {
            string mobile = query["mobile"];
            string senderId = query["senderid"];
            string message = query["message"];
            string schedule = query["schedule"];

            if (!account.SenderIds.Contains(senderId))
                return Reply("Error", "Invalid Sender ID");
            if (!TenDigits.IsMatch(mobile))
                return Reply("Error", "Invalid Mobile Number");
            if (string.IsNullOrWhiteSpace(message))
                return Reply("Error", "Empty Message");
            // The schedule is ddMMyyyyHHmm.
            if (schedule != null && !TwelveDigits.IsMatch(schedule))
                return Reply("Error", "Invalid Schedule");
            if (account.Credits <= 0)
                return Reply("Error", "Insufficient Credits");

            account.Credits--;
            string campaignId = string.IsNullOrEmpty(query["campid"]) ? "ex" + (++_lastCampaign).ToString("000") : query["campid"];
            Console.WriteLine($"campaign {campaignId} | to {mobile} | sender {senderId} | template {query["templateid"]} | schedule {schedule ?? "now"} | {message}");
            return Reply("campid", campaignId);
        }

        /// <summary>
        /// Every answer but the template list is one object with one string field.
        /// </summary>
        private static string Reply(string key, string value)
        {
            return new JObject { [key] = value }.ToString(Formatting.None);
        }
    }
}

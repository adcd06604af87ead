using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SmsExcelAddin.Models;

namespace SmsExcelAddin.Api
{
    public class SmsLoginApiResponse
    {
        [JsonProperty("Credits")]
        public string Credits { get; set; }

        [JsonProperty("Error")]
        public string Error { get; set; }

        /// <summary>
        /// SMSLogin campaign id (e.g. "ex006"), returned by the API as <c>campid</c> on a
        /// successful send. Pass it back on a follow-up send to put all those messages in the
        /// same campaign.
        /// </summary>
        [JsonProperty("campid")]
        public string CampaignId { get; set; }

        /// <summary>
        /// Any non-empty Error counts as a failure, whatever Credits holds.
        /// </summary>
        public bool IsError => !string.IsNullOrEmpty(Error);
    }

    /// <summary>
    /// Response shape of the SMSLogin.co v3 "senderid-list=1" endpoint. The sender IDs come back
    /// as a single string under <c>senderid-list</c>, which the client splits on commas.
    /// </summary>
    public class SenderIdListApiResponse
    {
        [JsonProperty("senderid-list")]
        public string SenderIdList { get; set; }

        [JsonProperty("Error")]
        public string Error { get; set; }
    }

    public class SmsLoginApiClient
    {
        private static string BaseUrl => Environment.GetEnvironmentVariable("SMSLOGIN_API_URL") ?? "https://smslogin.co/v3/api.php";
        private readonly HttpClient _http;

        public SmsLoginApiClient()
        {
            // 30s gives slow connections enough headroom; anything that still exceeds it is
            // surfaced as a friendly timeout message.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Verifies that the given username + API key are accepted by SMSLogin.co
        /// (GET with query parameters).
        /// </summary>
        public async Task<SmsLoginApiResponse> LoginAsync(string username, string apiKey)
        {
            // Escaping the parameters keeps characters such as & or + in the key from splitting
            // the query string.
            string url = $"{BaseUrl}?username={Uri.EscapeDataString(username)}&apikey={Uri.EscapeDataString(apiKey)}";
            string body = await GetStringAsync(url).ConfigureAwait(false);
            return ParseResponse(body);
        }

        /// <summary>
        /// Fetches the sender IDs authorized for this account, via the v3 API's
        /// "senderid-list=1" call.
        /// Throws <see cref="SmsLoginApiException"/> if the API returns an error.
        /// </summary>
        public async Task<List<SenderIdInfo>> GetSenderIdsAsync(string username, string apiKey)
        {
            string url = $"{BaseUrl}?username={Uri.EscapeDataString(username)}&apikey={Uri.EscapeDataString(apiKey)}&senderid-list=1";

            string body = await GetStringAsync(url).ConfigureAwait(false);
            // Unwrapping comes first: a quoted body must be decoded to its inner text before quote
            // swapping can see the braces.
            string normalized = ToStandardJson(UnwrapJsonString(body));

            string error = TryParseError(normalized);
            if (error != null)
            {
                throw new SmsLoginApiException(error);
            }

            // Primary shape: { "senderid-list": "<comma-separated sender IDs>" }, so take the
            // inner string out of the object here.
            string listJson = normalized.Trim();
            // An object whose list is empty or missing gives no sender IDs, rather than its own
            // text split as names.
            if (listJson.StartsWith("{"))
            {
                try
                {
                    var response = JsonConvert.DeserializeObject<SenderIdListApiResponse>(normalized);
                    listJson = response?.SenderIdList ?? string.Empty;
                }
                catch (JsonException)
                {
                    // Fall through and parse listJson as-is.
                }
            }

            // Split the list on commas, keeping the non-empty names in the order returned.
            return listJson
                .Trim()
                .Trim('"')
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Select(s => new SenderIdInfo(s))
                .ToList();
        }

        /// <summary>
        /// Fetches the account's templates via the v3 API's "template-list=1" call.
        /// Throws <see cref="SmsLoginApiException"/> if the API returns an error.
        /// </summary>
        public async Task<List<TemplateInfo>> GetTemplatesAsync(string username, string apiKey)
        {
            string url = $"{BaseUrl}?username={Uri.EscapeDataString(username)}&apikey={Uri.EscapeDataString(apiKey)}&template-list=1";

            // SMSLogin may return this endpoint with single-quoted (non-standard) JSON, e.g.
            // [{'templateid':'870686', ...}]. JSON.NET requires double quotes, so convert first.
            string body = await GetStringAsync(url).ConfigureAwait(false);
            string normalized = ToStandardJson(UnwrapJsonString(body));

            // The API can also return an error object ({ "Error": ... }) with a 200 status, so
            // check for that before trying to read a template list out of it.
            string error = TryParseError(normalized);
            if (error != null)
            {
                throw new SmsLoginApiException(error);
            }

            try
            {
                return JsonConvert.DeserializeObject<List<TemplateInfo>>(normalized) ?? new List<TemplateInfo>();
            }
            catch (JsonException ex)
            {
                // The raw body goes into the message so an unexpected shape can be seen without a
                // capture.
                throw new SmsLoginApiException($"Unexpected response while loading templates: {ex.Message} (raw: {body})");
            }
        }

        /// <summary>
        /// Sends a single SMS (GET with username / apikey / mobile / senderid / message / templateid,
        /// plus optional schedule and campid).
        /// </summary>
        /// <param name="campId">
        /// Optional campaign id (e.g. "ex006") to attach this send to an existing SMSLogin
        /// campaign. Leave null/empty for a new campaign (the API returns its id as
        /// <c>campid</c> in <see cref="SmsLoginApiResponse.CampaignId"/>).
        /// </param>
        public async Task<SmsLoginApiResponse> SendSmsAsync(string username, string apiKey, string mobile, string senderId, string message, string templateId, string campId = null, string schedule = null)
        {
            var urlBuilder = new StringBuilder(BaseUrl);
            // Empty values are still sent as empty parameters, so the server always gets every
            // required key.
            urlBuilder.Append('?')
                .Append("username=").Append(Uri.EscapeDataString(username ?? string.Empty))
                .Append("&apikey=").Append(Uri.EscapeDataString(apiKey ?? string.Empty))
                .Append("&mobile=").Append(Uri.EscapeDataString(mobile ?? string.Empty))
                .Append("&senderid=").Append(Uri.EscapeDataString(senderId ?? string.Empty))
                .Append("&message=").Append(Uri.EscapeDataString(message ?? string.Empty))
                .Append("&templateid=").Append(Uri.EscapeDataString(templateId ?? string.Empty));

            if (!string.IsNullOrEmpty(schedule))
            {
                urlBuilder.Append("&schedule=").Append(Uri.EscapeDataString(schedule));
            }

            if (!string.IsNullOrEmpty(campId))
            {
                urlBuilder.Append("&campid=").Append(Uri.EscapeDataString(campId));
            }

            string body = await GetStringAsync(urlBuilder.ToString()).ConfigureAwait(false);
            return ParseResponse(body);
        }

        private async Task<string> GetStringAsync(string url)
        {
            try
            {
                // HTTP status is never checked; error bodies on non-2xx codes are parsed like any
                // other body.
                using (var response = await _http.GetAsync(url).ConfigureAwait(false))
                {
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (TaskCanceledException)
            {
                throw new SmsLoginApiException("The request timed out. Please check your internet connection and try again.");
            }
            catch (HttpRequestException ex)
            {
                throw new SmsLoginApiException($"Network error while contacting SMSLogin.co: {ex.Message}");
            }
        }

        private static SmsLoginApiResponse ParseResponse(string body)
        {
            // SMSLogin may return the JSON with single quotes, or wrapped in a quoted JSON string;
            // normalize both before deserializing, just like the sender-ID/template endpoints.
            string normalized = ToStandardJson(UnwrapJsonString(body));

            try
            {
                // DeserializeObject returns null for an empty or "null" body, which becomes an
                // explicit error.
                return JsonConvert.DeserializeObject<SmsLoginApiResponse>(normalized) ?? new SmsLoginApiResponse { Error = "Empty response from server." };
            }
            catch (JsonException)
            {
                return new SmsLoginApiResponse { Error = $"Unexpected response from server: {body}" };
            }
        }

        /// <summary>
        /// Returns the "Error" message if the body is a JSON object like {"Error": "..."}; otherwise null.
        /// </summary>
        private static string TryParseError(string body)
        {
            // Only objects can hold an Error field; arrays and plain text return null without
            // being parsed.
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart()[0] != '{') return null;

            try
            {
                var response = JsonConvert.DeserializeObject<SmsLoginApiResponse>(body);
                return response != null && response.IsError ? response.Error : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// SMSLogin may wrap its JSON response in an extra pair of double quotes,
        /// e.g. "[{\'templateid\':\'123\', ...}]" or "{ \"Error\": \"...\" }". This unwraps any such
        /// outer quoting so the caller can deserialize what's inside, regardless of whether the
        /// JSON uses single or double quotes.
        /// </summary>
        private static string UnwrapJsonString(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return body;

            string trimmed = body.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
            {
                try
                {
                    // A JSON string literal is decoded with its escapes, e.g. "{ \"Error\": \"x\"
                    // }" becomes { "Error": "x" }.
                    string unwrapped = JsonConvert.DeserializeObject<string>(trimmed);
                    if (unwrapped != null) return unwrapped;
                }
                catch (JsonException)
                {
                    // Not actually a JSON-encoded string; fall through and use the original body.
                }
            }

            return body;
        }

        /// <summary>
        /// SMSLogin sometimes returns its JSON object/array with single quotes
        /// (e.g. [{'templateid':'870686',...}]) instead of the double quotes JSON.NET requires.
        /// An object/array that has single quotes and no double quotes gets its quote characters
        /// swapped here. Well-formed JSON (double quotes) passes through unchanged.
        /// </summary>
        private static string ToStandardJson(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return content;

            string trimmed = content.Trim();
            // The swap is skipped if any double quote is present, because mixed quoting can't be
            // swapped reliably; an apostrophe inside a value would also be turned into a quote.
            if ((trimmed[0] == '{' || trimmed[0] == '[') && trimmed.IndexOf('\'') >= 0 && trimmed.IndexOf('"') < 0)
            {
                return trimmed.Replace('\'', '"');
            }

            return content;
        }
    }

    public class SmsLoginApiException : Exception
    {
        public SmsLoginApiException(string message) : base(message) { }
    }
}

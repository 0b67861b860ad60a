/*
 * Fetches the signed-in user's calendar events and mailbox time zone from the Graph API. Every
 * request goes through SendAsync. SendAsync first calls AuthenticateIfNeededAsync, then sends a
 * GET carrying the bearer token from one Office365Credentials object and a Prefer header asking
 * for UTC times and text bodies. When the token is renewed and a timeline was passed in, the token
 * fields are copied onto that timeline and saved, and the stored timestamp is written back to it.
 * The event list from the latest successful fetch is kept in CalendarItems.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Service;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _globCredentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;

        public Office365CalendarService(Office365Credentials globCredentials
            , Office365Authentication authentication
            , TimelinesMessageClient timelinesMessageClient)
        {
            _globCredentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
        }

        /// <summary>
        /// The Graph API's base address: the setting EXCHANGE_GRAPH_URL, or Graph v1.0.
        /// </summary>
        private static readonly string GraphBaseUrl = Environment.GetEnvironmentVariable("EXCHANGE_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0";

        /// <summary>
        /// What the last GetCalendarItems fetched.
        /// </summary>
        public Office365CalendarItem[] CalendarItems { get; private set; } = Array.Empty<Office365CalendarItem>();

        public IEnumerable<Finkit.ManicTime.Plugins.Tags.Tag> Tags { get; set; } = Array.Empty<Finkit.ManicTime.Plugins.Tags.Tag>();

        /// <summary>
        /// The format specifier s writes both bounds in sortable form, with no offset or fractional
        /// seconds. If the first page has no value array, the method returns null and leaves
        /// CalendarItems unchanged.
        /// </summary>
        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            var url =
                $"{GraphBaseUrl}/me/calendarview?startdatetime={from:s}&enddatetime={to:s}";

            var json = await SendAsync(url, timeline).ConfigureAwait(false);
            var page = JToken.Parse(json);
            var value = (JArray)page["value"];

            if (value == null)
                return null;

            // The service returns the events a page at a time; each next page's link is followed
            // and its events added, until a page has no link.
            while ((string)page["@odata.nextLink"] is string nextLink)
            {
                page = JToken.Parse(await SendAsync(nextLink, timeline).ConfigureAwait(false));
                // Merge appends the next page's events to the first page's array, because array
                // merging concatenates by default.
                value.Merge(page["value"]);
            }

            // The assignment both caches the deserialized array and returns that same array.
            return CalendarItems = JsonConvert.DeserializeObject<Office365CalendarItem[]>(value.ToString(), JsonSettings.Default);
        }

        public async Task<Office365TimeZoneSetting> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            var url = $"{GraphBaseUrl}/me/mailboxsettings/timeZone";

            var json = await SendAsync(url, timeline).ConfigureAwait(false);

            // The time zone name is read from the response's value property and wrapped in a
            // setting object.
            return new Office365TimeZoneSetting(JsonConvert.DeserializeObject<Office365TimeZoneSettingDto>(json, JsonSettings.Default).value);
        }

        /// <summary>
        /// A new HttpClient is built for each call. The response body is read before the status
        /// check, so a failed call's exception message can include the server's reply.
        /// </summary>
        public async Task<string> SendAsync(string url, ExchangeCalendarTimeline timeline = null)
        {
            await AuthenticateIfNeededAsync(timeline).ConfigureAwait(false);

            string jsonResult;

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Prefer", $@"outlook.timezone=""UTC"", outlook.body-content-type=""text""");
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _globCredentials.AccessToken);

                var response = await client.GetAsync(url).ConfigureAwait(false);

                jsonResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                    throw new Exception($"OData API call failed.\nCall url: {url}\nResponse status: {response.StatusCode}\n\nApi response: {jsonResult}");
            }

            return jsonResult;
        }

        private async Task AuthenticateIfNeededAsync(ExchangeCalendarTimeline timeline)
        {
            // Renewal starts when the token expires within two minutes. For example, if now is
            // 12:00, the deadline is 12:02, and a token valid until 12:01 is renewed.
            var authenticationDeadline = DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(2));

            if (_globCredentials.ValidUntilUtc < authenticationDeadline)
            {
                // When no serialized token cache exists, full authentication runs; otherwise a
                // silent refresh is attempted.
                if(_globCredentials.SerializedTokenCache == null)
                    await _authentication.AuthenticateAsync().ConfigureAwait(false);
                else
                    await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);

                // The timeline is updated only when a renewal happened and a timeline was given.
                if(timeline != default)
                    SaveCredentialsInTimeline(timeline);
            }
        }

        private void SaveCredentialsInTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
            // Each element of the serialized cache is converted to an int for storage on the
            // timeline.
            timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(a => (int)a).ToArray();
            timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
            // Result blocks until the save completes. Copying the returned timestamp makes the
            // in-memory timeline match the stored one.
            var freshTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = freshTimeline.Timestamp;
        }
    }
}

// Stand-in for Google.Apis.Calendar.v3 (not served here): only the resources and fields that
// GoogleCalendarService uses. Requests go through the served Google.Apis client library, with the
// credential of the initializer, to the base address in GOOGLE_CALENDAR_URL (default Google's v3).
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            Colors = new ColorsResource(this);
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public override string Name => "calendar";

        public override string BaseUri =>
            Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") is { Length: > 0 } url
                ? url.TrimEnd('/') + "/"
                : "https://www.googleapis.com/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => Array.Empty<string>();

        public virtual ColorsResource Colors { get; }
        public virtual CalendarListResource CalendarList { get; }
        public virtual EventsResource Events { get; }
    }

    public class CalendarGetRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string restPath;

        public CalendarGetRequest(IClientService service, string restPath) : base(service)
        {
            this.restPath = restPath;
            InitParameters();
            // Every request here takes a pageToken, including Colors.Get; in the public Calendar
            // library, Colors.Get has no pageToken parameter.
            AddParameter("pageToken", "query");
        }

        /// <summary>The page to return, from the previous page's NextPageToken.</summary>
        [RequestParameter("pageToken", RequestParameterType.Query)]
        public virtual string PageToken { get; set; }

        /// <summary>
        /// In this stub every request reports the method name "get", including the two list
        /// requests. In the public library those report "list".
        /// </summary>
        public override string MethodName => "get";
        public override string HttpMethod => "GET";
        public override string RestPath => restPath;

        protected void AddParameter(string name, string type) =>
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = type == "path", ParameterType = type });
    }

    public class ColorsResource
    {
        private readonly IClientService service;

        public ColorsResource(IClientService service) => this.service = service;

        public virtual CalendarGetRequest<Colors> Get() => new(service, "colors");
    }

    public class CalendarListResource
    {
        private readonly IClientService service;

        public CalendarListResource(IClientService service) => this.service = service;

        public virtual ListRequest List() => new(service);

        public class ListRequest : CalendarGetRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service, "users/me/calendarList")
            {
            }
        }
    }

    public class EventsResource
    {
        private readonly IClientService service;

        public EventsResource(IClientService service) => this.service = service;

        public virtual ListRequest List(string calendarId) => new(service, calendarId);

        /// <summary>The events of a calendar that overlap TimeMin to TimeMax.</summary>
        public class ListRequest : CalendarGetRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service, "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
                AddParameter("calendarId", "path");
                AddParameter("timeMin", "query");
                AddParameter("timeMax", "query");
                AddParameter("singleEvents", "query");
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; }

            public virtual DateTime? TimeMin { get; set; }
            public virtual DateTime? TimeMax { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            /// <summary>RFC 3339 with the offset; an unspecified time is local.</summary>
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual string TimeMinRaw => Rfc3339(TimeMin);

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual string TimeMaxRaw => Rfc3339(TimeMax);

            private static string Rfc3339(DateTime? time) =>
                time.HasValue ? new DateTimeOffset(time.Value).ToString("yyyy-MM-dd'T'HH:mm:sszzz") : null;
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    using Newtonsoft.Json;

    public class ColorDefinition
    {
        [JsonProperty("background")] public virtual string Background { get; set; }
    }

    public class Colors
    {
        [JsonProperty("calendar")] public virtual IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("colorId")] public virtual string ColorId { get; set; }
        [JsonProperty("backgroundColor")] public virtual string BackgroundColor { get; set; }
        [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
    }

    public class CalendarList
    {
        [JsonProperty("items")] public virtual IList<CalendarListEntry> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class EventDateTime
    {
        [JsonProperty("date")] public virtual string Date { get; set; }
        [JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }
        [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("location")] public virtual string Location { get; set; }
        [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime End { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }
}

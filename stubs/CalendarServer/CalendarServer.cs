// Stand-in for the calendar web services the plug-ins call: the Microsoft Graph calendar view and
// mailbox time zone, the Google Calendar v3 colours, calendar list and events, and EWS FindItem.
// It serves the events of a JSON file, bound to 127.0.0.1, and checks the caller's credentials.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CalendarServer;

public record CalendarEventData(string Id, string CalendarId, string Subject, string Description, string Location,
    string[] Categories, string Start, string End, bool IsAllDay);

public record CalendarData(string AccessToken, string TimeZone, string EwsUser, string EwsPassword,
    JsonObject Colors, JsonArray Calendars, CalendarEventData[] Events, int? PageSize);

public static class CalendarServerApp
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: CalendarServer <events.json> [httpPort] [httpsPort] [certificate.pem]");
            Environment.Exit(2);
        }

        var app = Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 5080, args.Length > 2 ? int.Parse(args[2]) : 5443,
            args.Length > 3 ? args[3] : "calendar-server.pem");
        Console.WriteLine("listening on " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
    }

    /// <summary>
    /// Starts the server on 127.0.0.1: HTTP for Graph and Google, HTTPS for EWS with a new
    /// self-signed certificate written to certificatePath (PEM) for the caller to trust.
    /// </summary>
    public static WebApplication Start(string eventsFile, int httpPort, int httpsPort, string certificatePath)
    {
        var data = JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(eventsFile), JsonOptions);
        var certificate = CreateCertificate();
        File.WriteAllText(certificatePath, certificate.ExportCertificatePem());

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, httpPort);
            k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(certificate));
        });
        var app = builder.Build();

        app.MapGet("/graph/v1.0/me/calendarview", (HttpRequest r) =>
        {
            if (!HasBearer(r, data)) return Unauthorized();
            var from = ParseUtc(r.Query["startdatetime"]);
            var to = ParseUtc(r.Query["enddatetime"]);
            var (page, next) = Page(InWindow(data, null, from, to), r, "$skip", data.PageSize ?? 10);
            var items = page.Select(e => new JsonObject
            {
                ["id"] = e.Id,
                ["subject"] = e.Subject,
                ["isAllDay"] = e.IsAllDay,
                ["start"] = new JsonObject { ["dateTime"] = Start(e).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"), ["timeZone"] = "UTC" },
                ["end"] = new JsonObject { ["dateTime"] = End(e).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"), ["timeZone"] = "UTC" },
                ["location"] = new JsonObject { ["displayName"] = e.Location ?? "" },
                ["categories"] = new JsonArray((e.Categories ?? []).Select(c => (JsonNode)c).ToArray()),
            });
            // The last page carries "@odata.nextLink": null here, whereas Graph leaves the
            // property out.
            var nextLink = next == null ? null
                : $"{r.Scheme}://{r.Host}{r.Path}{QueryString.Create(r.Query.Where(q => q.Key != "$skip").Append(new("$skip", next)))}";
            return Results.Json(new JsonObject { ["value"] = new JsonArray(items.ToArray<JsonNode>()), ["@odata.nextLink"] = nextLink });
        });
        app.MapGet("/graph/v1.0/me/mailboxsettings/timeZone", (HttpRequest r) =>
            HasBearer(r, data) ? Results.Json(new { value = data.TimeZone ?? "UTC" }) : Unauthorized());

        app.MapGet("/calendar/v3/colors", (HttpRequest r) =>
            HasBearer(r, data) ? Results.Json(new JsonObject { ["calendar"] = data.Colors?.DeepClone() }) : Unauthorized());
        app.MapGet("/calendar/v3/users/me/calendarList", (HttpRequest r) =>
        {
            if (!HasBearer(r, data)) return Unauthorized();
            var (page, next) = Page(data.Calendars ?? [], r, "pageToken", data.PageSize ?? 100);
            return Results.Json(new JsonObject { ["items"] = new JsonArray(page.Select(c => c?.DeepClone()).ToArray()), ["nextPageToken"] = next });
        });
        app.MapGet("/calendar/v3/calendars/{calendarId}/events", (HttpRequest r, string calendarId) =>
        {
            if (!HasBearer(r, data)) return Unauthorized();
            var (page, next) = Page(InWindow(data, calendarId, ParseUtc(r.Query["timeMin"]), ParseUtc(r.Query["timeMax"])), r, "pageToken", data.PageSize ?? 250);
            var items = page.Select(e => new JsonObject
            {
                ["id"] = e.Id,
                ["summary"] = e.Subject,
                ["description"] = e.Description,
                ["location"] = e.Location,
                ["start"] = GoogleTime(e, Start(e)),
                ["end"] = GoogleTime(e, End(e)),
            });
            return Results.Json(new JsonObject { ["items"] = new JsonArray(items.ToArray<JsonNode>()), ["nextPageToken"] = next });
        });

        app.MapPost("/ews/exchange.asmx", async (HttpRequest r) =>
        {
            // Like EWS, a request without credentials is challenged for basic authentication.
            if (!r.Headers.ContainsKey("Authorization"))
            {
                r.HttpContext.Response.Headers.WWWAuthenticate = "Basic realm=\"ews\"";
                return Results.StatusCode(401);
            }
            // A wrong user or password gets a SOAP ErrorAccessDenied with status 200 here.
            // Exchange itself answers such requests with HTTP 401.
            if (!HasBasic(r, data))
                return Results.Text(SoapError("ErrorAccessDenied", "The credentials are not valid."), "text/xml");
            var request = await XDocument.LoadAsync(r.Body, LoadOptions.None, CancellationToken.None);
            var view = request.Descendants(M + "CalendarView").Single();
            var items = InWindow(data, null, ParseUtc(view.Attribute("StartDate")!.Value), ParseUtc(view.Attribute("EndDate")!.Value));
            return Results.Text(FindItemResponse(items), "text/xml");
        });

        app.Start();
        return app;
    }

    private static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    private static IResult Unauthorized() =>
        Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is not valid." } }, statusCode: 401);

    private static bool HasBearer(HttpRequest request, CalendarData data) =>
        request.Headers.Authorization.ToString() == "Bearer " + data.AccessToken;

    private static bool HasBasic(HttpRequest request, CalendarData data)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ")) return false;
        var pair = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(header[6..]));
        return pair == data.EwsUser + ":" + data.EwsPassword;
    }

    /// <summary>A time without an offset is UTC.</summary>
    private static DateTime ParseUtc(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;

    private static DateTime Start(CalendarEventData e) => ParseUtc(e.Start);

    /// <summary>An all-day event ends at the start of the day after its last day.</summary>
    private static DateTime End(CalendarEventData e) => ParseUtc(e.End);

    private static IEnumerable<CalendarEventData> InWindow(CalendarData data, string calendarId, DateTime from, DateTime to) =>
        data.Events.Where(e => (calendarId == null || e.CalendarId == calendarId) && Start(e) < to && End(e) > from).OrderBy(Start);

    /// <summary>
    /// One page of the items, from the offset in the request's paging parameter, and the offset
    /// of the next page, or null on the last one.
    /// </summary>
    private static (T[] Items, string Next) Page<T>(IEnumerable<T> items, HttpRequest request, string parameter, int size)
    {
        var all = items.ToArray();
        // Page tokens here are plain offsets. Graph and Google hand out opaque tokens, so a client
        // must pass back the returned link or token unchanged.
        var offset = int.TryParse(request.Query[parameter], out var skip) ? skip : 0;
        return (all.Skip(offset).Take(size).ToArray(), offset + size < all.Length ? (offset + size).ToString() : null);
    }

    private static JsonObject GoogleTime(CalendarEventData e, DateTime time) => e.IsAllDay
        ? new JsonObject { ["date"] = time.ToString("yyyy-MM-dd") }
        : new JsonObject { ["dateTime"] = time.ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'"), ["timeZone"] = "UTC" };

    private static string FindItemResponse(IEnumerable<CalendarEventData> items) => Envelope(
        new XElement(M + "FindItemResponse",
            new XElement(M + "ResponseMessages",
                new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(M + "ResponseCode", "NoError"),
                    new XElement(M + "RootFolder",
                        new XElement(T + "Items", items.Select(e => new XElement(T + "CalendarItem",
                            new XElement(T + "ItemId", new XAttribute("Id", e.Id)),
                            new XElement(T + "Subject", e.Subject),
                            new XElement(T + "Categories", (e.Categories ?? []).Select(c => new XElement(T + "String", c))),
                            new XElement(T + "Start", Start(e).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")),
                            new XElement(T + "End", End(e).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")),
                            new XElement(T + "IsAllDayEvent", e.IsAllDay ? "true" : "false"),
                            new XElement(T + "Location", e.Location ?? "")))))))));

    private static string SoapError(string code, string text) => Envelope(
        new XElement(M + "FindItemResponse",
            new XElement(M + "ResponseMessages",
                new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Error"),
                    new XElement(M + "MessageText", text),
                    new XElement(M + "ResponseCode", code)))));

    private static string Envelope(XElement body) =>
        new XDocument(new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "m", M.NamespaceName), new XAttribute(XNamespace.Xmlns + "t", T.NamespaceName),
            new XElement(S + "Body", body))).ToString();

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}

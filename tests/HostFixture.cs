using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests;

/// <summary>
/// The six plug-ins loaded as the host loads them, and the calendar stand-in serving the events
/// below, one to a page; the plug-ins are pointed at it through their settings, and its
/// certificate is trusted through the user's root store for the run.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public const string Token = "token-1";

    /// <summary>
    /// pageSize 1 makes every service return one event per page, exercising paging. "Late call"
    /// crosses midnight and "Holiday" is all-day, for the clipping and splitting tests.
    /// </summary>
    private const string Events = """
    {
      "accessToken": "token-1", "timeZone": "UTC", "ewsUser": "ann@example.org", "ewsPassword": "secret", "pageSize": 1,
      "colors": { "1": { "background": "#a4bdfc" }, "2": { "background": "#7ae7bf" } },
      "calendars": [
        { "id": "work", "summary": "Work", "colorId": "1", "backgroundColor": "#a4bdfc", "timeZone": "UTC" },
        { "id": "home", "summary": "Home", "colorId": "2", "backgroundColor": "#7ae7bf", "timeZone": "UTC" },
        { "id": "other", "summary": "Other", "colorId": "1", "backgroundColor": "#a4bdfc", "timeZone": "UTC" } ],
      "events": [
        { "id": "e1", "calendarId": "work", "subject": "Standup", "location": "Room 2", "categories": ["Team", "Daily"], "start": "2026-03-10T09:00:00Z", "end": "2026-03-10T09:30:00Z" },
        { "id": "e2", "calendarId": "home", "subject": "Late call", "start": "2026-03-10T22:00:00Z", "end": "2026-03-11T01:30:00Z" },
        { "id": "e3", "calendarId": "work", "subject": "Holiday", "isAllDay": true, "start": "2026-03-11", "end": "2026-03-12" },
        { "id": "e4", "calendarId": "other", "subject": "Hidden", "start": "2026-03-10T10:00:00Z", "end": "2026-03-10T11:00:00Z" },
        { "id": "e5", "calendarId": "work", "subject": "Review", "start": "2026-03-11T14:00:00Z", "end": "2026-03-11T15:00:00Z" }
      ]
    }
    """;

    private readonly WebApplication server;
    private readonly X509Certificate2 certificate;

    public HostFixture()
    {
        Dir = Directory.CreateTempSubdirectory("plugins-").FullName;
        File.WriteAllText(Path.Combine(Dir, "events.json"), Events);
        // Port 0 lets the OS pick a free port. The listener is closed before the server binds it.
        int httpPort = FreePort(), httpsPort = FreePort();
        server = CalendarServer.CalendarServerApp.Start(Path.Combine(Dir, "events.json"), httpPort, httpsPort, Path.Combine(Dir, "server.pem"));
        // The certificate is added to the current user's root store so the HTTPS EWS endpoint is
        // accepted. It is removed again in Dispose.
        certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(Dir, "server.pem")));
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }

        // These are set before the host is created and the plug-ins loaded.
        Environment.SetEnvironmentVariable("EXCHANGE_GRAPH_URL", $"http://127.0.0.1:{httpPort}/graph/v1.0");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", $"http://127.0.0.1:{httpPort}/calendar/v3");
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", $"https://127.0.0.1:{httpsPort}/ews/exchange.asmx");

        Host = new PluginHost(Path.Combine(Dir, "data"));
        foreach (var plugin in Plugins)
            Host.Load(plugin);
    }

    public static readonly string[] Plugins =
    {
        "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.OutlookCalendar",
        "Plugins.Acrobat", "Plugins.CustomTitle", "Plugins.Socket"
    };

    public string Dir { get; }

    public PluginHost Host { get; }

    /// <summary>A timeline as the user added it: made by the registered factory, with stored properties.</summary>
    public Timeline Timeline(string typeName, params (string Key, object Value)[] properties)
    {
        var timeline = Host.Registries.Create(typeName, typeName);
        timeline.Id = 1;
        foreach (var (key, value) in properties)
            timeline.Properties[key] = value;
        return timeline;
    }

    /// <summary>Runs the registered day-view loader and waits for its report.</summary>
    public (Activity[] Activities, Exception Error) DayView(Timeline timeline, DateTime from, DateTime to)
    {
        // TrySetResult keeps a second report from throwing.
        var done = new TaskCompletionSource<(Activity[], Exception)>();
        Host.Registries.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { { timeline, null } }, from, to,
            (results, error) => done.TrySetResult((results[timeline]?.Activities, error)));
        // Fails the test instead of hanging if the loader never reports.
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "the loader did not report");
        return done.Task.Result;
    }

    /// <summary>
    /// Day and time are in UTC, e.g. "10 22:00-11 00:00 Late call".
    /// </summary>
    public static string Line(Activity a) =>
        $"{a.StartTime.UtcDateTime:dd HH:mm}-{a.EndTime.UtcDateTime:dd HH:mm} {a.DisplayName}";

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        // The host is disposed before the server stops, and the certificate is removed last.
        Host.Dispose();
        server.StopAsync().Wait();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(certificate);
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}

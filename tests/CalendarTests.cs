using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Google.Apis.Calendar.v3.Data;
using Xunit;

namespace Tests;

[Collection("host")]
public class ExchangeCalendarTests(HostFixture fixture)
{
    private const string Type = "ManicTime/ExchangeCalendar";

    private ExchangeCalendarTimeline Office365Timeline(string token = HostFixture.Token) =>
        (ExchangeCalendarTimeline)fixture.Timeline(Type, ("AccessToken", token), ("ValidUntilUtc", "2030-01-01T00:00:00+00:00"));

    /// <summary>
    /// Imports one day, from day to day + 1, through the same credential, authentication and
    /// service chain the plug-in builds.
    /// </summary>
    private Activity[] Import(ExchangeCalendarTimeline timeline, DateTime day)
    {
        var credentials = new Office365Credentials();
        credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
        var service = new Office365CalendarService(credentials, new Office365Authentication(credentials), fixture.Host.TimelinesClient);
        return ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new SingleGroupActivity(), day, day.AddDays(1),
            service, fixture.Host.PasswordProtection.Decrypt, TimeSpan.Zero);
    }

    [Fact]
    public void Day_view_shows_the_events_that_start_in_the_range()
    {
        // The range ends at 23:59 on the 10th, yet "Late call" is shown whole to 01:30 on the
        // 11th: the day view keeps events that start in the range unclipped. "Hidden" from the
        // "other" calendar appears because no calendar choice applies here.
        var (activities, error) = fixture.DayView(Office365Timeline(), new DateTime(2026, 3, 10), new DateTime(2026, 3, 10, 23, 59, 0));

        Assert.Null(error);
        Assert.Equal(new[] { "10 09:00-10 09:30 Standup", "10 10:00-10 11:00 Hidden", "10 22:00-11 01:30 Late call" },
            activities.Select(HostFixture.Line));

        var (_, failure) = fixture.DayView(Office365Timeline("wrong"), new DateTime(2026, 3, 10), new DateTime(2026, 3, 11));
        Assert.Contains("InvalidAuthenticationToken", failure.Message);
    }

    [Fact]
    public void Activities_are_fetched_day_by_day_split_past_the_day_end_once_with_all_day_items_whole_and_tagged()
    {
        // Days are yyyymmdd numbers and the end day is included, since items of the 11th come
        // back. "Late call" (22:00 to 01:30) is split once at midnight into 22:00-00:00 and
        // 00:00-01:30. The all-day "Holiday" stays one piece.
        var activities = fixture.Host.Registries.ActivityFetchers[Type].Enumerate(Office365Timeline(), 20260310, 20260311, null, false).ToArray();

        Assert.Equal(new[] { "10 09:00-10 09:30 Standup", "10 10:00-10 11:00 Hidden", "10 22:00-11 00:00 Late call", "11 00:00-11 01:30 Late call",
                "11 00:00-12 00:00 Holiday", "11 14:00-11 15:00 Review" },
            activities.Select(HostFixture.Line));
        // Every activity carries exactly one tag, the shared default instance.
        Assert.All(activities, a => Assert.Same(ExchangeCalendarTagReadModel.DefaultTag, Assert.Single(a.Tags)));
    }

    [Fact]
    public void Office365_import_clips_to_the_day_keeps_all_day_items_on_their_day_and_names_location_and_categories()
    {
        // Per-day imports clip at midnight: the 10th gets "Late call" to 00:00 and the 11th gets
        // the rest from 00:00.
        var tenth = Import(Office365Timeline(), new DateTime(2026, 3, 10));
        var eleventh = Import(Office365Timeline(), new DateTime(2026, 3, 11));

        // The display name joins subject, location and the categories in parentheses: "Standup,
        // Room 2, (Team, Daily)".
        Assert.Equal(new[] { "10 09:00-10 09:30 Standup, Room 2, (Team, Daily)", "10 10:00-10 11:00 Hidden", "10 22:00-11 00:00 Late call" },
            tenth.Select(HostFixture.Line));
        Assert.Equal(new[] { "11 00:00-11 01:30 Late call", "11 00:00-12 00:00 Holiday", "11 14:00-11 15:00 Review" },
            eleventh.Select(HostFixture.Line));
        // The all-day "Holiday" is active here. The Google plug-in marks it inactive.
        Assert.True(eleventh[1].IsActive);
    }

    [Fact]
    public void Import_without_credentials_fails_and_a_wrong_token_carries_the_service_response()
    {
        // Assert.Throws needs exactly Exception, so a timeline with no stored credentials fails
        // with the base type.
        Assert.Throws<Exception>(() => Import((ExchangeCalendarTimeline)fixture.Timeline(Type), new DateTime(2026, 3, 10)));

        // The service error may be wrapped, so its message is read from the innermost exception.
        var error = Assert.ThrowsAny<Exception>(() => Import(Office365Timeline("wrong"), new DateTime(2026, 3, 10)));
        Assert.Contains("InvalidAuthenticationToken", error.GetBaseException().Message);
    }

    [Fact]
    public void Legacy_import_reads_EWS_with_the_stored_password()
    {
        ExchangeCalendarTimeline Legacy(string password) => (ExchangeCalendarTimeline)fixture.Timeline(Type,
            (LegacyExchangePropertyKeys.ManicTimeEmailOfUser, "ann@example.org"), (LegacyExchangePropertyKeys.ManicTimeAccessToken, fixture.Host.PasswordProtection.Encrypt(password)));

        Assert.Equal(new[] { "11 00:00-11 01:30 Late call", "11 00:00-12 00:00 Holiday", "11 14:00-11 15:00 Review" },
            Import(Legacy("secret"), new DateTime(2026, 3, 11)).Select(HostFixture.Line));
        Assert.Equal("10 09:00-10 09:30 Standup, Room 2, (Team, Daily)",
            Import(Legacy("secret"), new DateTime(2026, 3, 10)).Select(HostFixture.Line).First());
        Assert.Contains("ErrorAccessDenied", Assert.ThrowsAny<Exception>(() => Import(Legacy("wrong"), new DateTime(2026, 3, 11))).Message);
    }
}

[Collection("host")]
public class GoogleCalendarTests(HostFixture fixture)
{
    private const string Type = "ManicTime/GoogleCalendar";

    /// <summary>
    /// Only "work" and "home" are chosen, so "Hidden" from "other" must never appear.
    /// </summary>
    private Finkit.ManicTime.Plugins.Timelines.Timeline TwoOfThreeCalendars()
    {
        // A stored token stands in for Google's sign-in, which cannot run here.
        File.WriteAllText(Path.Combine(fixture.Dir, "data", "ClientPlugins.Timelines.GoogleCalendar", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-key-1"),
            $$"""{"access_token":"{{HostFixture.Token}}","token_type":"Bearer","expires_in":315360000,"IssuedUtc":"{{DateTime.UtcNow:o}}"}""");
        // The key matches the suffix of the token file written above ("...TokenResponse-key-1").
        return fixture.Timeline(Type, ("TimelineKey", "key-1"), ("CalendarsToShow", new[] { "work", "home" }));
    }

    [Fact]
    public void Day_view_shows_the_chosen_calendars_in_their_groups_clipped_and_all_day_events_covering_the_range()
    {
        // The range from 08:00 on the 10th to midnight clips "Late call" to 22:00-00:00.
        var (day, error) = fixture.DayView(TwoOfThreeCalendars(), new DateTime(2026, 3, 10, 8, 0, 0), new DateTime(2026, 3, 11));
        var (afternoon, _) = fixture.DayView(TwoOfThreeCalendars(), new DateTime(2026, 3, 11, 12, 0, 0), new DateTime(2026, 3, 11, 18, 0, 0));

        Assert.Null(error);
        Assert.Equal(new[] { "10 09:00-10 09:30 Standup - Room 2", "10 22:00-11 00:00 Late call" }, day.OrderBy(a => a.StartTime).Select(HostFixture.Line));
        // Group colours come from each calendar's background colour.
        Assert.Equal(new[] { ("Work", 0xa4bdfc), ("Home", 0x7ae7bf) }, day.OrderBy(a => a.StartTime).Select(a => (a.Group.DisplayName, a.Group.Color)));
        // The all-day "Holiday" is clipped to the 12:00-18:00 range instead of covering its whole
        // day.
        Assert.Equal(new[] { "11 12:00-11 18:00 Holiday", "11 14:00-11 15:00 Review" }, afternoon.OrderBy(a => a.StartTime).Select(HostFixture.Line));
    }

    [Fact]
    public void Activities_come_newest_day_first_and_latest_end_first_with_all_day_events_inactive_on_their_day()
    {
        // Days run from the 12th back to the 10th. Within a day, items with a later end come
        // first: Holiday (ends 12 00:00), Review (15:00), Late call (01:30).
        var activities = fixture.Host.Registries.ActivityFetchers[Type].Enumerate(TwoOfThreeCalendars(), 20260310, 20260312, null, false).ToArray();

        Assert.Equal(new[] { "11 00:00-12 00:00 Holiday", "11 14:00-11 15:00 Review", "11 00:00-11 01:30 Late call", "10 22:00-11 00:00 Late call", "10 09:00-10 09:30 Standup - Room 2" },
            activities.Select(HostFixture.Line));
        Assert.False(activities[0].IsActive);
    }

    [Fact]
    public void Event_times_are_read_in_the_event_time_zone()
    {
        EventDateTime At(string time) => new() { DateTimeRaw = time, TimeZone = "Europe/Berlin" };

        // The event's Europe/Berlin zone wins over the "UTC" argument. 08:00Z becomes 09:00 local,
        // because Berlin is UTC+1 on 10 March, before daylight saving starts.
        var calendarEvent = CalendarEvent.FromGoogleEvent(new Event { Start = At("2026-03-10T08:00:00Z"), End = At("2026-03-10T09:00:00+00:00") }, "UTC");

        Assert.Equal((new DateTime(2026, 3, 10, 9, 0, 0), new DateTime(2026, 3, 10, 10, 0, 0)), (calendarEvent.StartTime, calendarEvent.EndTime));
    }
}

[Collection("host")]
public class OutlookCalendarTests(HostFixture fixture)
{
    private static Group Named(string name) => new() { DisplayName = name };

    [Fact]
    public void Day_view_reports_the_missing_COM_through_the_loader()
    {
        // COM is not available in the test run, so the loader reports an error and returns no
        // activities.
        var timeline = fixture.Timeline("ManicTime/OutlookCalendar", ("OutlookCalendars", new List<OutlookCalendar> { new() { Name = "Calendar" } }));

        var (activities, error) = fixture.DayView(timeline, new DateTime(2026, 3, 10), new DateTime(2026, 3, 11));

        Assert.Null(activities);
        Assert.NotNull(error);
    }

    [Fact]
    public void Groups_are_found_by_the_first_category_and_fall_back_to_the_folder_default()
    {
        var groups = new OutlookGroups { Named("Work"), Named("Travel") };
        // With no default group set, an unknown lookup throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var first = Named("Calendar");
        var second = Named("Team calendar");
        groups.SetDefaultGroup(first);
        // A second default replaces the first: only "Team calendar" is added, at the end.
        groups.SetDefaultGroup(second);

        Assert.Equal(new[] { "Work", "Travel", "Team calendar" }, groups.Select(g => g.DisplayName));
        // Categories are separated by "; " and only the first one, "Travel", picks the group.
        Assert.Equal("Travel", groups.GetGroup("Travel; Work").DisplayName);
        // Both empty and unmatched categories fall back to the default group.
        Assert.Same(second, groups.GetGroup(""));
        Assert.Same(second, groups.GetGroup("Unknown"));
    }

    [Fact]
    public void Category_colours_map_known_indexes_and_refuse_others()
    {
        Assert.Equal(0x1A57CF, OutlookGroups.MapOutlookColorToColor(4));
        // Index 26 lies outside the known range and is refused, not mapped.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}

using System;
using System.Globalization;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class CalendarEvent
{
    public string Id { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }

    public string Summary { get; set; }

    public string Description { get; set; }

    public string Location { get; set; }

    public bool IsAllDay { get; set; }

    public static CalendarEvent FromGoogleEvent(Event googleEvent, string calendarTimeZone)
    {
        // The event's own time zone wins; otherwise the calendar's zone is used.
        // FindSystemTimeZoneById throws if the id is unknown on this machine.
        var timeZone = googleEvent.Start.TimeZone ?? calendarTimeZone;
        var tzInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone);

        // Events carrying only a date and no date-time are all-day events.
        var isAllDay = googleEvent.Start.DateTimeRaw is null;
        var startDateTimeOffset = isAllDay
            ? DateTimeOffset.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            : TimeZoneInfo.ConvertTime(ParseDateTimeOffset(googleEvent.Start.DateTimeRaw), tzInfo);

        // A date-time is first converted into the event's zone; its wall-clock ticks are kept and
        // the zone's offset at that instant is attached, so StartTime holds local time in the
        // event's zone.
        var startDateTime = new DateTimeOffset(
            startDateTimeOffset.Ticks,
            tzInfo.GetUtcOffset(startDateTimeOffset));

        // All-day end dates are exclusive and kept as given: a one-day event on 2-3 gets end 2-4,
        // the start of the day after it.
        var endDateTimeOffset = isAllDay
            ? DateTimeOffset.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            : TimeZoneInfo.ConvertTime(ParseDateTimeOffset(googleEvent.End.DateTimeRaw), tzInfo);

        // The end reuses the start's offset, so an event crossing a daylight-saving change keeps
        // the start's offset.
        var endDateTime = new DateTimeOffset(
            endDateTimeOffset.Ticks,
            tzInfo.GetUtcOffset(startDateTimeOffset));

        return new CalendarEvent
          {
              Id = googleEvent.Id,
              Summary = googleEvent.Summary,
              Description = googleEvent.Description,
              StartTime = startDateTime.DateTime,
              EndTime = endDateTime.DateTime,
              Location = googleEvent.Location,
              IsAllDay = isAllDay,
          };
    }

    /// <summary>
    /// The plain second-precision format is tried first; the fallback accepts fractional seconds
    /// and a Z or offset, and throws if neither matches.
    /// </summary>
    internal static DateTimeOffset ParseDateTimeOffset(string text) =>
        DateTimeOffset.TryParseExact(
            text,
            "yyyy-MM-dd'T'HH:mm:sszzz",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var dto)
            ? dto
            : DateTimeOffset.ParseExact(text, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture);
}

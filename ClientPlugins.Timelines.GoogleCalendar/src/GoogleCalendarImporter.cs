/*
 * Turns calendar groups fetched from the Google Calendar service into timeline activities for the
 * window from `from` to `to`. GetEvents blocks until the service call finishes. It then makes one
 * timeline group per calendar group through the createGroup factory and one activity per kept
 * event through createActivity. Timed events are clipped to the window. All-day events are kept
 * only when they span it, and then fill the whole window as inactive activities.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService,
                                      GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey,
                                    Func<Group> createGroup,
                                    Func<Activity> createActivity,
                                    string[] calendarIds,
                                    DateTime from,
                                    DateTime to)
        {
            // Reading Result waits synchronously for the service call, so GetEvents blocks its
            // caller until the calendars are loaded.
            return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result
            .SelectMany(
                group =>
                {
                    // One timeline group is made per calendar group, and every activity built from
                    // that calendar's events below points at this same instance.
                    var timelineGroup = createGroup();
                    timelineGroup.DisplayName = group.Title;
                    // The day-start shift is read from a fresh settings snapshot for each calendar
                    // group. It is used only by the all-day filter below.
                    var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                    timelineGroup.SourceId = group.Id;
                    timelineGroup.DisplayKey = timelineGroup.DisplayName;
                    timelineGroup.Color = group.Color;

                    // Timed events always pass. An all-day event passes only when its start is at
                    // or before the start date of `from` and its end at or after that of `to`,
                    // with both sides compared through the day-start shift helpers.
                    return group.CalendarEvents
                    .Where(
                        calendarEvent =>
                            !calendarEvent.IsAllDay ||
                            (DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime) <= from.AsStartDate(dayStartShift) &&
                             DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime) >= to.AsStartDate(dayStartShift)))
                    .Select(
                        e =>
                        {
                            // A location is appended after a dash, so Summary "Standup" with
                            // Location "Room 1" gives the name "Standup - Room 1". With no
                            // location, the name is the summary alone.
                            var locationSuffix = string.IsNullOrEmpty(e.Location) ? "" : $" - {e.Location}";

                            var activity = createActivity();
                            activity.SourceId = e.Id;
                            activity.DisplayName = $"{e.Summary}{locationSuffix}";
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(e.Description);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(e.Description);
                            activity.Group = timelineGroup;

                            if (!e.IsAllDay)
                            {
                                // Timed events are clipped to the window. For example, an event
                                // from 8:00 to 10:00 in a window from 9:00 to 12:00 becomes 9:00
                                // to 10:00.
                                activity.StartTime = e.StartTime > from ? e.StartTime : from;
                                activity.EndTime = e.EndTime < to ? e.EndTime : to;
                                return activity;
                            }

                            // An all-day event that passed the filter covers the whole requested
                            // window and is marked inactive.
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                            return activity;
                        });
                }).ToArray();
        }
    }
}

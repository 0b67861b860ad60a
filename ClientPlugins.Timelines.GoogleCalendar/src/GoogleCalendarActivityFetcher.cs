/*
 * Streams a calendar timeline's events one day at a time, newest day first. Enumerate reads the
 * day-start shift from the global settings once. For each day it then asks the shared importer for
 * the events between that day's shifted start and the next day's. The factory delegates make the
 * groups and activities it creates belong to the given timeline.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Activity = Finkit.ManicTime.Plugins.Activities.Activity;
using Group = Finkit.ManicTime.Plugins.Groups.Group;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(
        Timeline timeline,
        int startDate,
        int endDate,
        string query,
        bool matchAll)
    {
        // The timeline must be a GoogleCalendarTimeline, or this throws InvalidCastException.
        // Because the method is an iterator, that happens on the first MoveNext rather than at the
        // call.
        var timelineKey = ((GoogleCalendarTimeline)timeline).TimelineKey;

        Func<Group> createGroup = () => _timelineEntityFactory.Create<Group>(timeline);
        Func<Activity> createActivity = () => _timelineEntityFactory.Create<Activity>(timeline);

        var shift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
        // Days run from endDate down to startDate inclusive: start 5 and end 7 query days 7, 6,
        // then 5. If endDate is below startDate nothing is yielded, and a caller that stops early
        // skips the remaining imports.
        while (endDate >= startDate)
        {
            var activities = _googleCalendarImporter.GetEvents(
                timelineKey,
                createGroup,
                createActivity,
                ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                endDate.AsStartDateTime(shift),
                (endDate + 1).AsStartDateTime(shift));

            foreach (var activity in activities.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
            endDate--;
        }
    }
}

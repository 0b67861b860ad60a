/*
 * Loads calendar events for a day view on a worker thread and reports them through a callback.
 * BeginLoad returns at once. The queued work fetches each timeline's events from the shared
 * importer for the requested local time range. It calls onLoadComplete once per timeline with a
 * single-entry dictionary, passing an exception and a null result when that timeline's fetch
 * fails.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Activity = Finkit.ManicTime.Plugins.Activities.Activity;
using Group = Finkit.ManicTime.Plugins.Groups.Group;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    public GoogleCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(
        Dictionary<Timeline, object> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // ToDictionary runs the fetch before onLoadComplete is invoked, so
                        // importer errors land in the catch below. If the callback itself throws,
                        // that catch calls it a second time for the same timeline with a null
                        // result.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ =>
                        {
                            var timelineKey = ((GoogleCalendarTimeline)timeline).TimelineKey;

                            Func<Group> createGroup = () => _timelineEntityFactory.Create<Group>(timeline);
                            Func<Activity> createActivity = () => _timelineEntityFactory.Create<Activity>(timeline);


                            return new DayViewLoadResult(
                                _googleCalendarImporter.GetEvents(
                                    timelineKey,
                                    createGroup,
                                    createActivity,
                                    ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                                    fromLocalTime,
                                    toLocalTime),
                                new Folder[] { },
                                null);
                        }), null);
                    }
                    catch (Exception ex)
                    {
                        // A failure here is reported for this timeline only, and the loop
                        // continues with the next key.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => (DayViewLoadResult)null), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when something outside the per-timeline handling throws, such as the
                // callback raising again inside the inner catch. Every timeline is then reported
                // with a null result and that exception, including ones already delivered.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult)null), ex);
            }
        });
    }
}

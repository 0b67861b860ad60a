/*
 * Loads calendar items as day-view activities for each timeline that has a primary key, working on
 * a thread-pool work item so the caller is not blocked. For each timeline it applies that
 * timeline's stored credentials, blocks on the shared calendar service to fetch the requested
 * range, and then reads the service's CalendarItems. Results are reported per timeline through the
 * completion callback instead of being gathered into one dictionary. Unlike the activity fetcher,
 * it sets no tags and does not split items at a day boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Office365CalendarService = ClientPlugins.Timelines.ExchangeCalendar.Office365CalendarService;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE passwordProtection;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE passwordProtection, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalendarService = office365CalendarService;
            this.passwordProtection = passwordProtection;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Loads on a worker thread, and onLoadComplete runs there once per primary-keyed timeline,
        /// each call carrying one timeline, in AlphaNumericName order, or once with none when no
        /// timeline has a primary key.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // Everything inside this lambda, including each onLoadComplete call, runs on the
            // worker thread and not on the caller's thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                // The Where filter is deferred, so Any and the later foreach each run it again
                // over the dictionary keys.
                IEnumerable<Timeline> timelinesWithPrimaryKey = timelinesWithTimestamps.Keys.Where(a => a.HasPrimaryKey);

                // With no timeline to load, the caller is still told that loading is complete.
                if (!timelinesWithPrimaryKey.Any())
                    onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>(), null);

                // Timelines load one after another on the same service instance. This order
                // matters, because each fetch replaces the CalendarItems that the next read
                // depends on.
                foreach (Timeline timeline in timelinesWithPrimaryKey.OrderBy(a => a.AlphaNumericName))
                {
                    // The timeline's stored credentials fetch the range into CalendarItems; a
                    // failed fetch reports a null result with its exception, and later timelines
                    // still load.
                    try
                    {
                        credentials.SetGlobalCredentialsFromTimelineOptions((ExchangeCalendarTimeline)timeline);
                        office365CalendarService.GetCalendarItems(fromLocalTime, toLocalTime, (ExchangeCalendarTimeline)timeline).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { { timeline, null } }, ex);
                        continue;
                    }

                    var activitiesList = new List<Activity>();
               
                    // An item is kept when its start, converted to local time, falls within
                    // fromLocalTime and toLocalTime, with both ends included. The end is not
                    // checked, so an item starting at 23:00 with toLocalTime at 23:59 is kept
                    // whole even if it ends the next day.
                    foreach (Office365CalendarItem o365CalendarItem in office365CalendarService.CalendarItems)
                    {
                        if (fromLocalTime <= o365CalendarItem.Start.LocalDateTime && o365CalendarItem.Start.LocalDateTime <= toLocalTime)
                        {
                            Group group = this.timelineEntityFactory.Create<Group>(timeline);
                            group.Time = o365CalendarItem.Start;

                            // The activity keeps the item's own start and end offsets, with no
                            // clipping to the requested range.
                            Activity activity = this.timelineEntityFactory.Create<Activity>(timeline);
                            activity.Title = o365CalendarItem.Text;
                            activity.StartTime = o365CalendarItem.Start;
                            activity.EndTime = o365CalendarItem.End;

                            activitiesList.Add(activity);
                        }
                    }
                    
                    Activity[] activities = activitiesList.ToArray();
                    
                    // A timeline whose items were read reports no error.
                    onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>()
                    {
                        {
                            timeline, new DayViewLoadResult(activities, Array.Empty<Folder>(), null)
                        }
                    }, null);
                }
            });
        }
    }
}

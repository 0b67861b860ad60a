/*
 * Turns calendar items fetched through the Office 365 calendar service into activities, one day at
 * a time across an inclusive range of yyyyMMdd day numbers. For each day of a timeline that has a
 * primary key, it applies the timeline's credentials, blocks until the service has fetched that
 * day, and then reads the items the service holds in its CalendarItems property. Fetch and read
 * must therefore stay in that order on the same service instance. Items are kept within a window
 * that opens at the configured day-start shift, and an item running past the 24-hour mark is split
 * in two. Each activity gets every tag whose Value, read as a regular expression, matches the item
 * text, or the default calendar tag when none matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using Group = Finkit.ManicTime.Plugins.Groups.Group;
using Office365Credentials = ClientPlugins.Timelines.ExchangeCalendar.Office365Credentials;
using Office365CalendarService = ClientPlugins.Timelines.ExchangeCalendar.Office365CalendarService;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE passwordProtection;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE passwordProtection, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalendarService = office365CalendarService;
            this.passwordProtection = passwordProtection;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// The method is an iterator, so no day is fetched until the caller enumerates that far.
        /// Stopping the enumeration early skips the fetches for the remaining days. The query and
        /// matchAll arguments are not read here.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAll)
        {
            DayStartShift dayStartShift = globalAppSettings.DayStartShift;

            // Days are integers of the form yyyyMMdd, and the loop includes both startDate and
            // endDate. Division by 10000 takes the year, division by 100 then modulo 100 takes the
            // month, and modulo 100 takes the day of the month.
            for (int day = startDate; day <= endDate; ++day)
            {
                int year = day / 10000;
                int month = day / 100 % 100;
                int date = day % 100;

                // The day opens at the configured shift time rather than at midnight. The same
                // moment is both the start of the fetch range and the lower bound for items.
                DateTime startTime = new DateTime(year, month, date, dayStartShift.StartHour, dayStartShift.StartMinute, dayStartShift.StartSecond, DateTimeKind.Unspecified);

                // A timeline without a primary key yields no activities for any day.
                if (timeline.HasPrimaryKey)
                {
                    DateTimeOffset minStartOfDayOffset = startTime.ToDateTimeOffset();

                    // The timeline's stored credentials fetch this day into CalendarItems.
                    credentials.SetGlobalCredentialsFromTimelineOptions((ExchangeCalendarTimeline)timeline);
                    office365CalendarService.GetCalendarItems(startTime, startTime.AddDays(1), (ExchangeCalendarTimeline)timeline).GetAwaiter().GetResult();

                    // The items read here are whatever the last GetCalendarItems call left on the
                    // shared service, which is the fetch made just above for this day.
                    foreach (var o365CalendarItem in office365CalendarService.CalendarItems)
                    {
                        DateTimeOffset startTimeOffset = o365CalendarItem.Start;
                        DateTimeOffset endTimeOffset = o365CalendarItem.End;

                        // Items with empty text produce no activity.
                        if (o365CalendarItem.Text == "")
                            continue;

                        // An item that started before this day was listed on its own day, with the
                        // part past that day's end already split off there.
                        if (startTimeOffset < minStartOfDayOffset)
                            continue;
                        
                        // The scan ends with break rather than continue, so no item after the
                        // first one that starts beyond the day's length is read for this day.
                        if (startTimeOffset >= minStartOfDayOffset.AddSeconds(dayStartShift.GetDurationInSeconds(globalAppSettings.Day))) // startTime of task bigger than timespan of day
                            break;

                        // An item ending at or before the 24-hour mark stays whole; one ending
                        // past it is split at that mark into two activities.
                        if ((endTimeOffset <= minStartOfDayOffset.AddHours(24)))
                        {
                            Group group = this.timelineEntityFactory.Create<Group>(timeline);
                            group.Time = startTimeOffset;
                            
                            Activity activity = this.timelineEntityFactory.Create<Activity>(timeline);
                            activity.Title = o365CalendarItem.Text;
                            activity.StartTime = startTimeOffset;
                            activity.EndTime = endTimeOffset;

                            // Each tag's Value is compiled as a regex pattern and matched anywhere
                            // in the item text. Every matching tag is added, so one activity can
                            // carry several tags.
                            if (office365CalendarService.Tags.Any())
                            {
                                IEnumerable<Finkit.ManicTime.Plugins.Tags.Tag> tags = office365CalendarService.Tags;

                                foreach (Finkit.ManicTime.Plugins.Tags.Tag tag in tags)
                                {
                                    Regex regex = new Regex(tag.Value);

                                    if (regex.IsMatch(o365CalendarItem.Text))
                                    {
                                        activity.Tags.Add(tag);
                                    }
                                }
                            }
                            
                            // An activity that no pattern matched still gets exactly one tag, the
                            // default.
                            if (activity.Tags.Count == 0)
                            {
                                activity.Tags.Add(ExchangeCalendarTagReadModel.DefaultTag);
                            }

                            yield return activity;

                            continue;
                        }
                        else
                        {
                            // For example, with the day opening at 06:00 and an item running from
                            // 22:00 to 08:00 the next morning, the 24-hour mark is 06:00 the next
                            // day and the remainder is 2 hours.
                            TimeSpan taskDurationRemainder = endTimeOffset - minStartOfDayOffset.AddHours(24);

                            Group group = this.timelineEntityFactory.Create<Group>(timeline);
                            group.Time = startTimeOffset;

                            Activity activity = this.timelineEntityFactory.Create<Activity>(timeline);
                            activity.Title = o365CalendarItem.Text;
                            activity.StartTime = startTimeOffset;
                            // The first part is clipped so that it ends exactly at the 24-hour
                            // mark.
                            activity.EndTime = minStartOfDayOffset.AddHours(24);

                            if (office365CalendarService.Tags.Any())
                            {
                                IEnumerable<Finkit.ManicTime.Plugins.Tags.Tag> tags = office365CalendarService.Tags;

                                foreach (Finkit.ManicTime.Plugins.Tags.Tag tag in tags)
                                {
                                    Regex regex = new Regex(tag.Value);

                                    if (regex.IsMatch(o365CalendarItem.Text))
                                    {
                                        activity.Tags.Add(tag);
                                    }
                                }
                            }

                            if (activity.Tags.Count == 0)
                            {
                                activity.Tags.Add(ExchangeCalendarTagReadModel.DefaultTag);
                            }

                            // The first part is yielded before the second, so callers see the two
                            // pieces in time order.
                            yield return activity;
                            
                            Group group2 = this.timelineEntityFactory.Create<Group>(timeline);
                            group2.Time = minStartOfDayOffset.AddTicks(TimeSpan.TicksPerDay);
                            
                            Activity activity2 = this.timelineEntityFactory.Create<Activity>(timeline);
                            activity2.Title = o365CalendarItem.Text;
                            // The second part begins at the 24-hour mark and lasts for the
                            // remainder. In the earlier example, it runs from 06:00 to 08:00.
                            activity2.StartTime = minStartOfDayOffset.AddHours(24);
                            activity2.EndTime = minStartOfDayOffset.AddHours(24).Add(taskDurationRemainder);

                            if (office365CalendarService.Tags.Any())
                            {
                                // Tags are matched again for the second part, so it ends up with
                                // the same tags as the first.
                                IEnumerable<Finkit.ManicTime.Plugins.Tags.Tag> tags = office365CalendarService.Tags;

                                foreach (Finkit.ManicTime.Plugins.Tags.Tag tag in tags)
                                {
                                    Regex regex = new Regex(tag.Value);

                                    if (regex.IsMatch(o365CalendarItem.Text))
                                    {
                                        activity2.Tags.Add(tag);
                                    }
                                }
                            }

                            if (activity2.Tags.Count == 0)
                            {
                                activity2.Tags.Add(ExchangeCalendarTagReadModel.DefaultTag);
                            }

                            yield return activity2;

                            continue;
                        }
                    }
                }
            }
        }
    }
}

/*
 * Turns calendar items for a date range into timeline activities, drawing on one of two sources.
 * GetEvents uses the legacy e-mail and token from the timeline properties when both are present.
 * Otherwise it uses the timeline's Office 365 access token. It asks for items from one day before
 * the range to one day after it. Each GetActivities overload then filters the items to the range
 * and builds their display text. All activities from one call share a single new group, timed
 * items are clipped to the range, and all-day items are stretched over it.
 */
using Exchange365WS;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// The Office 365 branch blocks on both async calls through Result, so a failed request
        /// surfaces here as an exception. Throws when the timeline has neither the legacy property
        /// pair nor an access token.
        /// </summary>
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalendarService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue(LegacyExchangePropertyKeys.ManicTimeAccessToken, out var accessTokenString) &&
                timeline.Properties.TryGetValue(LegacyExchangePropertyKeys.ManicTimeEmailOfUser, out var email))
            {
                // The stored token is decrypted by the caller's function before the request. Items
                // outside from–to that the wider request returns are filtered out later.
                var calendarItems = LegacyApi.ExchangeCalendarService.GetCalendarItems(
                    (string)email,
                    decryptPassword((string)accessTokenString),
                    from.AddDays(-1),
                    to.AddDays(1));

                return GetActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }
            else if (timeline.AccessToken != null)
            {
                var calendarItems = office365CalendarService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;
                // The mailbox time-zone setting is fetched as well, because the overload below
                // converts item times with it.
                var timezoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;
                return GetActivities(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift, timezoneSetting);
            }
            else
            {
                throw new Exception("Cannot load Office 365 calendar!");
            }
        }

        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, Office365CalendarItem[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZoneSetting timezoneSetting)
        {
            // One group is created per call, with an empty source id and name and a fixed colour,
            // and every returned activity points to it.
            var group = getNewGroup();
            group.SourceId = "";
            group.DisplayName = "";
            group.Color = ColorHelper.RgbValuesToColor(255, 38, 117);
            group.DisplayKey = group.DisplayName;

            var activities = new List<Activity>();

            // FindSystemTimeZoneById throws when the mailbox's time-zone id is not known to this
            // machine.
            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(timezoneSetting.TimeZone);

            for (int i = 0; i < calendarItems.Length; i++)
            {
                var calendarItem = calendarItems[i];

                // An all-day item is kept only when its start equals the shifted from, so all-day
                // items on other days are skipped.
                if (calendarItem.isAllDay && from.GetShiftedTime(dayStartShift) != calendarItem.start.dateTime) continue;

                TimeSpan utcOffSet = timeZone.GetUtcOffset(calendarItem.start.dateTime);

                // The offset is both added to the raw item time and stamped as its offset. With
                // +02:00, an item at 08:00 becomes 10:00+02:00.
                DateTimeOffset calendarItemStartTime = new DateTimeOffset(calendarItem.start.dateTime.Add(utcOffSet), utcOffSet);
                DateTimeOffset calendarItemEndTime = new DateTimeOffset(calendarItem.end.dateTime.Add(utcOffSet), utcOffSet);
                // The range bounds take the item's start offset, so the comparisons and clipping
                // below use the same offset as the item.
                DateTimeOffset fromToPrecise = new DateTimeOffset(from.GetShiftedTime(dayStartShift), calendarItemStartTime.Offset);
                DateTimeOffset toToPrecise = new DateTimeOffset(to.GetShiftedTime(dayStartShift), calendarItemStartTime.Offset);

                // Only timed items lying wholly outside the range are dropped. An item from 07:00
                // to 09:00 with from at 08:00 passes and is clipped below to 08:00–09:00.
                if (!calendarItem.isAllDay && (calendarItemStartTime > toToPrecise || calendarItemEndTime < fromToPrecise))
                    continue;

                var activity = getNewActivity();

                // The display name joins the subject, the location if present, and the categories
                // in parentheses. Subject Standup, location Room 4 and categories Work and Team
                // give "Standup, Room 4, (Work, Team)".
                activity.SourceId = calendarItem.id;

                //area window
                activity.DisplayName = calendarItem.subject + (!string.IsNullOrEmpty(calendarItem.location.displayName)
                    ? (", " + calendarItem.location.displayName + "") : "") + ((calendarItem.categories != null && calendarItem.categories.Count > 0) ? ", (" + string.Join(", ", calendarItem.categories) + ")" : "");

                //tooltip window
                var description = calendarItem.subject;
                // Tooltip and details text both combine the display name with the bare subject.
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

                //detail window
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);

                activity.Group = group;
                if (!calendarItem.isAllDay)
                {
                    activity.StartTime = calendarItemStartTime < fromToPrecise ? fromToPrecise : calendarItemStartTime;
                    activity.EndTime = calendarItemEndTime > toToPrecise ? toToPrecise : calendarItemEndTime;
                }
                else
                {
                    // All-day items cover the whole unshifted range and are flagged active.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = true;
                }
                activities.Add(activity);
            }

            return activities.ToArray();
        }

        /// <summary>
        /// Filters and shapes items like the Office 365 overload. Here, though, item times are
        /// converted with this machine's ToLocalTime rather than a mailbox time zone.
        /// </summary>
        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItems, DateTime from, DateTime to,
            TimeSpan dayStartShift)
        {
            var group = getNewGroup();
            group.SourceId = "";
            group.DisplayName = "";
            group.Color = ColorHelper.RgbValuesToColor(255, 38, 117);
            group.DisplayKey = group.DisplayName;

            var activities = new List<Activity>();

            for (int i = 0; i < calendarItems.Length; i++)
            {
                var calendarItem = calendarItems[i];
                // An all-day item must start exactly at the shifted from, once converted to local
                // time.
                if (calendarItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime()) continue;

                // Drops timed items lying wholly outside from–to, as the Office 365 branch does.
                if (!calendarItem.IsAllDayEvent && (calendarItem.Start.ToLocalTime() > to || calendarItem.End.ToLocalTime() < from)) continue;

                var activity = getNewActivity();

                activity.SourceId = calendarItem.ItemId.Id;

                activity.DisplayName = calendarItem.Subject + (!string.IsNullOrEmpty(calendarItem.Location)
                    ? (", " + calendarItem.Location + "") : "") + ((calendarItem.Categories != null && calendarItem.Categories.Length > 0) ? ", (" + string.Join(", ", calendarItem.Categories) + ")" : "");

                //tooltip
                string description = calendarItem.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

                //detail window
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);


                activity.Group = group;

                if (!calendarItem.IsAllDayEvent)
                {
                    // Timed items are clipped to the unshifted from–to.
                    activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                    activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
                }
                else
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = true;
                }
                activities.Add(activity);
            }

            return activities.ToArray();
        }
    }
}

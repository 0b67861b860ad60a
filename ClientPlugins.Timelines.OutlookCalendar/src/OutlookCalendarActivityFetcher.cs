/*
 * Produces a timeline's calendar activities for a range of days, newest first. For each day it
 * asks OutlookCalendarImporter for that day's events and yields them lazily. Each day's window
 * runs from that day's start to the next day's start, both shifted by the day-start setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
	private readonly ITimelineEntityFactory _timelineEntityFactory;

	private readonly GlobalAppSettings _globalAppSettings;

	public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
		GlobalAppSettings globalAppSettings)
	{
		_timelineEntityFactory = timelineEntityFactory;
		_globalAppSettings = globalAppSettings;
	}

	public IEnumerable<Activity> Enumerate(Finkit.ManicTime.Plugins.Timelines.Timeline timeline, int startDate,
		int endDate, string query, bool matchAll)
	{
		var settingsSnapshot = _globalAppSettings.GetSnapshot();
		var dayStartShift = settingsSnapshot.GetDayStartShift();

		// The cast throws InvalidCastException for any other timeline type. Because this is an
		// iterator, that only surfaces once enumeration begins.
		var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

		// Walks the days from endDate down to startDate inclusive; for example, startDate 10 and
		// endDate 12 give 12, 11, 10. A startDate after endDate yields nothing.
		for (var day = endDate; day >= startDate; day--)
		{
			var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
				outlookCalendarTimeline.UseCategories,
				() => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
				() => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
				day.AsStartDateTime(dayStartShift), (day + 1).AsStartDateTime(dayStartShift),
				dayStartShift);

			// Sorting each day by descending EndTime, together with the descending day loop, keeps
			// the whole sequence newest first.
			foreach (var activity in events.OrderByDescending(a => a.EndTime))
			{
				yield return activity;
			}
		}
	}
}

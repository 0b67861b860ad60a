/*
 * Loads calendar events for the day view on a background work item and reports them through
 * onLoadComplete. It reports once per timeline, each time with a one-entry dictionary. Events come
 * from OutlookCalendarImporter for the requested local time range, with no folders attached. If
 * one timeline fails, the error is logged, a null result is reported with that exception, and
 * loading moves on to the next timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
	private readonly ITimelineEntityFactory _timelineEntityFactory;

	private readonly GlobalAppSettings _globalAppSettings;

	public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
		GlobalAppSettings globalAppSettings)
	{
		_timelineEntityFactory = timelineEntityFactory;
		_globalAppSettings = globalAppSettings;
	}

	public void BeginLoad(Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, object> timelinesWithTimestamps,
		DateTime fromLocalTime, DateTime toLocalTime,
		Action<Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, DayViewLoadResult>, Exception> onLoadComplete)
	{
		// BeginLoad returns immediately, and onLoadComplete is invoked from the queued work item
		// rather than on the caller's thread.
		ThreadHelper.QueueUserWorkItem(delegate
		{
			try
			{
				var enumerator = timelinesWithTimestamps.Keys.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						var timeline = enumerator.Current;

						try
						{
							var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

							// The settings snapshot is read separately for each timeline, so a
							// change to the day-start shift during the load can affect later
							// timelines.
							onLoadComplete(new[] { timeline }.ToDictionary(
								a => a,
								a => new DayViewLoadResult(
									OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
										outlookCalendarTimeline.UseCategories,
										() => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
										() => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
										fromLocalTime, toLocalTime, _globalAppSettings.GetSnapshot().GetDayStartShift()),
									Array.Empty<Folder>(), null)), null);
						}
						catch (Exception exception)
						{
							ApplicationLog.WriteError(exception);

							onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => (DayViewLoadResult)null),
								exception);
						}
					}
				}
				finally
				{
					enumerator.Dispose();
				}
			}
			catch (Exception exception)
			{
				// Catches failures outside a single timeline's load, such as enumerating the keys.
				// Every timeline is then reported with a null result and the same exception.
				ApplicationLog.WriteError(exception);

				onLoadComplete(
					timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult)null),
					exception);
			}
		});
	}
}

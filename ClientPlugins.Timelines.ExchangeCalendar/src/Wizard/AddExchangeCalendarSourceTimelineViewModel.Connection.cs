using System;
using System.Linq;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        /// Saves the page into a new or the edited timeline, imports today through it, and adds or
        /// updates it in the wizard's state when that works.
        /// </summary>
        private bool TestConnectionInternal()
        {
            try
            {
                Error = null;
                // An edited timeline of another type fails this cast. The catch below then reports
                // it as the page's error.
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline
                               ?? (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Exchange Calendar"] : Title;
                // A non-numeric interval throws here and shows as the page's error.
                timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
                timeline.Color = GetTimelineColor();
                timeline.AccessToken = credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
                // Each byte of the cache becomes one int.
                timeline.SerializedTokenCache = credentials.SerializedTokenCache?.Select(a => (int)a).ToArray();
                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;

                // The test imports the local calendar day from midnight to the next midnight. The
                // events are discarded; the import only has to complete without throwing.
                var today = Clock.Now().Date;
                ExchangeCalendarImporter.GetEvents(
                    timeline,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    today,
                    today.AddDays(1),
                    calendarService,
                    passwordProtection.Decrypt,
                    globalAppSettings.GetSnapshot().GetDayStartShift());

                // This is reached only when the import did not throw. A failed test adds nothing
                // to the wizard's state and updates nothing in it.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);

                IsAuthSuccess = true;
                return true;
            }
            catch (Exception ex)
            {
                Error = ex;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(ex);
                return false;
            }
        }
    }
}

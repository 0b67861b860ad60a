using Finkit.ManicTime.Plugins.Tags;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarTagReadModel
    {
        /// <summary>
        /// Given to an activity that no tag pattern matches.
        /// </summary>
        public static readonly Tag DefaultTag = new() { Value = "Exchange Calendar" };
    }
}

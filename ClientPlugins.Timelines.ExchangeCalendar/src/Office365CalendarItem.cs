namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// A calendar event as the Graph API returns it; the service asks for UTC times.
    /// </summary>
    public class Office365CalendarItem
    {
        public string id { get; set; }
        public string subject { get; set; }
        public Office365DateTime start { get; set; }
        public Office365DateTime end { get; set; }
        public bool isAllDay { get; set; }
        public Office365Location location { get; set; }
        public List<string> categories { get; set; }

        /// <summary>
        /// timeZone is not read. SpecifyKind only relabels the clock value, so 09:00 becomes
        /// 09:00+00:00 whatever zone was named. A null start throws here.
        /// </summary>
        public DateTimeOffset Start => new(DateTime.SpecifyKind(start.dateTime, DateTimeKind.Utc));
        public DateTimeOffset End => new(DateTime.SpecifyKind(end.dateTime, DateTimeKind.Utc));
        /// <summary>
        /// A null subject gives empty text.
        /// </summary>
        public string Text => subject ?? "";
    }

    public class Office365DateTime
    {
        public DateTime dateTime { get; set; }
        public string timeZone { get; set; }
    }

    public class Office365Location
    {
        public string displayName { get; set; }
    }
}

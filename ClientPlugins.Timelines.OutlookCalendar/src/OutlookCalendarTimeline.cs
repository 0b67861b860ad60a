/*
 * Timeline subclass that keeps its Outlook calendar selection and its category flag in the base
 * Properties dictionary under fixed string keys. Typed getters read them back and, when nothing is
 * stored yet, write a default into Properties.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");

            if (outlookCalendars == null)
            {
                // Assigning through the setter stores the new empty list, so items added to the
                // returned list persist in Properties.
                outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
            }

            return outlookCalendars;
        }
        set => this.Properties["OutlookCalendars"] = value;
    }

    public bool UseCategories
    {
        get
        {
            var useCategories = GetPropertyValueOrDefault<bool?>("UseCategories");

            if (useCategories == null)
            {
                return UseCategories = false;
            }

            return useCategories.GetValueOrDefault();
        }
        set => this.Properties["UseCategories"] = value;
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}

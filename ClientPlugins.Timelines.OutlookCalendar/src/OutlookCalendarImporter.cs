/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into timeline
 * activities, grouped either by Outlook category or by subject, and also lists the calendar
 * folders a user can choose from. GetEvents attaches to a running Outlook or starts one, and loads
 * categories into an OutlookGroups list. Then, for each requested calendar, it narrows the items
 * with a Restrict filter, checks each item again against the exact range and clips it to that
 * range. GetAllCalendarFolders walks the folder tree through the recursive CollectCalendarFolders.
 * All COM access goes through CallComMember, and most COM objects obtained are released explicitly
 * with Marshal.ReleaseComObject.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity per kept appointment across all given calendars. from and to bound
        /// both the filter and the clipping, while dayStartShift only affects which all-day items
        /// are kept. The getNewGroup and getNewActivity factories supply fresh objects that this
        /// method fills in, and useCategories chooses between Outlook-category groups and one group
        /// per subject.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            object outlookApplication = null;

            try
            {
                try
                {
                    try
                    {
                        // First tries to attach to an Outlook instance that is already running; a
                        // COMException from this attempt falls through to the outer catch, which
                        // starts a new instance.
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException e)
                    {
                        // Only the missing-interop-assembly case is handled here, and any other
                        // missing file is rethrown unchanged. After logging, the call is retried
                        // once; a second FileNotFoundException is not caught and leaves GetEvents.
                        if (!e.Message.Contains("interop.microsoft.office.outlook"))
                        {
                            throw;
                        }

                        ApplicationLog.WriteError(e);

                        /*
                         * Expects Outlook Primary Interop Assemblies installed: https://www.microsoft.com/en-us/download/details.aspx?id=3508
                         * If that doesn't work, try using the version that comes with Visual Studio Tools for Office .NET. Follow directions to install the Visual Tools:
                         * http://stackoverflow.com/questions/6991565/outlook-did-not-dynamically-register-the-primary-interop-assemblies2006-for-os
                         * Copy the interop.microsoft.office.outlook.dll file
                         * into the ManicTime directory and restart the ManicTime client.
                         * 
                         * Hackish, but works. Try GetActiveObject again.
                         * 
                         *  */
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException e)
                {
                    //If Outlook.Application is not found in the ROT, start a new Outlook.Application.
                    ApplicationLog.WriteError(e);
                    // Also reached when the retry above throws a COMException, and the instance
                    // created here is released in the finally block just like an attached one.
                    outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // Session is used only for GetFolderFromID on calendars that have an id; the MAPI
                // namespace below serves the categories and the calendar with no id.
                object session = CallComMember(outlookApplication, "Session", System.Reflection.BindingFlags.GetProperty);
                var activities = new List<Activity>();
                // Holds one group per Outlook category plus the current calendar's default group,
                // which GetGroup falls back to.
                var outlookGroups = new OutlookGroups();
                object nameSpace = CallComMember(outlookApplication, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, "MAPI");

                // Category loading is optional: a COM failure here is swallowed, leaving
                // outlookGroups with no category groups, so every item later maps to its
                // calendar's default group. An unknown color code still throws from
                // MapOutlookColorToColor and is not caught here.
                try
                {
                    var outlookCategories = (IEnumerable)CallComMember(nameSpace, "Categories", System.Reflection.BindingFlags.GetProperty);
                    foreach (var outlookCategory in outlookCategories)
                    {
                        var group = getNewGroup();
                        group.DisplayName = CallComMember(outlookCategory, "Name", System.Reflection.BindingFlags.GetProperty).ToString();
                        group.DisplayKey = group.DisplayName;
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)CallComMember(outlookCategory, "Color", System.Reflection.BindingFlags.GetProperty));
                        group.SourceId = group.DisplayName;
                        outlookGroups.Add(group);
                    }

                    Marshal.ReleaseComObject(outlookCategories);
                }
                catch (COMException)
                {
                }
                catch (System.Reflection.TargetInvocationException)
                {
                }

                // Coarse prefilter for Restrict: keeps items overlapping the range, dropping
                // zero-length non-all-day items. The dates are written in the user's short date
                // and time format, as Restrict reads them, and the exact bounds are checked again
                // per item below.
                string filter = "[Start] < '" + to.ToString("g") + "'" +
                        " AND " +
                        "[End] > '" + from.ToString("g") + "'" +
                        " AND (" +
                        "[AllDayEvent] = true OR " +
                        "[Start] <> [End])";

                // Each calendar is handled independently, and its group becomes the default group
                // of the shared outlookGroups, replacing the group of the previous calendar.
                foreach (var outlookCalendar in outlookCalendars)
                {
                    object calendarFolderItem;

                    // A calendar without an id reads a default folder from the namespace;
                    // otherwise its EntryID is resolved through the session.
                    if (outlookCalendar.OutlookCalendarId == null)
                    {
                        calendarFolderItem = CallComMember(nameSpace, "GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, 9);
                    }
                    else
                    {
                        calendarFolderItem = CallComMember(session, "GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    }

                    object folderItems = CallComMember(calendarFolderItem, "Items", System.Reflection.BindingFlags.InvokeMethod);
                    // Sort on [Start] and IncludeRecurrences are set before Restrict so that the
                    // restricted set includes occurrences of recurring appointments; that set is
                    // then walked with GetFirst and GetNext.
                    CallComMember(folderItems, "Sort", System.Reflection.BindingFlags.InvokeMethod, "[Start]", false);
                    CallComMember(folderItems, "IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, true);
                    object items = CallComMember(folderItems, "Restrict", System.Reflection.BindingFlags.InvokeMethod, filter);

                    var group = getNewGroup();
                    group.DisplayName = outlookCalendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.Color = outlookCalendar.Color;
                    group.SourceId = outlookCalendar.OutlookCalendarId;

                    outlookGroups.SetDefaultGroup(group);

                    // Subject groups are keyed by the lower-cased subject and rebuilt for each
                    // calendar, so the same subject in two calendars yields two separate group
                    // objects. Example: "Standup" followed by "standup" share one group whose
                    // DisplayName is "Standup", the first spelling seen.
                    var subjectGroups = new Dictionary<string, Group>();

                    object item = CallComMember(items, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);
                    while (item != null)
                    {
                        DateTime start = (DateTime)CallComMember(item, "Start", System.Reflection.BindingFlags.GetProperty);
                        DateTime end = (DateTime)CallComMember(item, "End", System.Reflection.BindingFlags.GetProperty);
                        bool allDay = (bool)CallComMember(item, "AllDayEvent", System.Reflection.BindingFlags.GetProperty);

                        // Exact check after the coarse filter: timed items need start <= to, end
                        // >= from and a positive length, so a 10:00 to 10:00 item is dropped.
                        // All-day items are kept only when their start, after
                        // FromUnshiftedDateTime, is not later than from converted by AsStartDate
                        // with dayStartShift; their end is bounded only by the Restrict filter.
                        if (
                                (!allDay &&
                                start <= to &&
                                end >= from &&
                                start < end) ||
                                (allDay &&
                                start.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift))
                                )
                        {
                            string eventName = CallComMember(item, "Subject", System.Reflection.BindingFlags.GetProperty).ToString();
                            string eventLocation = CallComMember(item, "Location", System.Reflection.BindingFlags.GetProperty).ToString();
                            string eventDescription = CallComMember(item, "Body", System.Reflection.BindingFlags.GetProperty).ToString();
                            string eventId = CallComMember(item, "GlobalAppointmentID", System.Reflection.BindingFlags.GetProperty).ToString();
                            string categories = CallComMember(item, "Categories", System.Reflection.BindingFlags.GetProperty).ToString();

                            Activity act = getNewActivity();
                            act.SourceId = eventId;
                            // Example: subject "Review" with location "Room 4" is shown as "Review
                            // (Room 4)", and an empty location adds nothing.
                            act.DisplayName = eventName + (string.IsNullOrEmpty(eventLocation) ? "" : " (" + eventLocation + ")");
                            if (useCategories)
                            {
                                // GetGroup uses only the first category in the item's list and
                                // falls back to this calendar's default group.
                                act.Group = outlookGroups.GetGroup(categories);
                            }
                            else
                            {
                                string categoryName = eventName;
                                if (!subjectGroups.ContainsKey(categoryName.ToLower()))
                                {
                                    var grp = getNewGroup();
                                    grp.DisplayName = categoryName;
                                    grp.DisplayKey = grp.DisplayName;
                                    grp.Color = RandomColorGenerator.GetRandomColor(categoryName);
                                    grp.SourceId = categoryName;
                                    subjectGroups.Add(categoryName.ToLower(), grp);
                                }
                                act.Group = subjectGroups[categoryName.ToLower()];
                            }

                            // Location and body are combined. When both are present the result is
                            // "Location:" plus the location, a newline and the body; when only one
                            // is present it is used alone, with the location still prefixed; when
                            // neither is present the result is empty. Example: location "Room 4"
                            // with an empty body gives "Location:Room 4".
                            string shortDescription =
                                !string.IsNullOrEmpty(eventLocation) || !string.IsNullOrEmpty(eventDescription)
                                    ? (!string.IsNullOrEmpty(eventLocation)
                                        ? (string.IsNullOrEmpty(eventDescription)
                                            ? "Location:" + eventLocation
                                            : "Location:" + eventLocation + Environment.NewLine + eventDescription)
                                        : eventDescription)
                                    : "";
                            act.TooltipDescription = shortDescription;
                            // Both the details text and the tooltip are derived from the display
                            // name and the combined text through the plugin description helpers.
                            act.DetailsDescription = act.DisplayName.GetPluginDetailsDescription(shortDescription);
                            act.TooltipDescription = act.DisplayName.GetPluginTooltipDescription(shortDescription);

                            // All-day items span the whole requested range and are marked
                            // inactive, while timed items are clipped to the range. Example: range
                            // 09:00 to 17:00 and item 08:30 to 10:00 gives 09:00 to 10:00.
                            if (allDay)
                            {
                                act.StartTime = from;
                                act.EndTime = to;
                                act.IsActive = false;
                            }
                            else
                            {
                                act.StartTime = from > start ? from : start;
                                act.EndTime = to < end ? to : end;
                            }

                            activities.Add(act);
                        }

                        // Each item is released before moving to the next one, so item wrappers do
                        // not build up over a long calendar.
                        Marshal.ReleaseComObject(item);
                        item = CallComMember(items, "GetNext", System.Reflection.BindingFlags.InvokeMethod);
                    }

                    Marshal.ReleaseComObject(items);
                    Marshal.ReleaseComObject(folderItems);
                    Marshal.ReleaseComObject(calendarFolderItem);
                }

                // Reached only when no exception is thrown; on failure, only the application
                // object is released, by the finally block.
                Marshal.ReleaseComObject(nameSpace);
                Marshal.ReleaseComObject(session);

                return activities.ToArray();
            }
            finally
            {
                if (outlookApplication != null)
                {
                    Marshal.ReleaseComObject(outlookApplication);
                }
            }
        }

        /// <summary>
        /// Lists the folders whose default item type is appointments, as reached by
        /// CollectCalendarFolders, together with their display paths and EntryIDs. Unlike
        /// GetEvents, this method always creates the application object from its ProgID instead of
        /// attaching first.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApplication = null;

            try
            {
                outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));

                object nameSpace = CallComMember(outlookApplication, "Session", System.Reflection.BindingFlags.GetProperty);
                object folders = CallComMember(nameSpace, "Folders", System.Reflection.BindingFlags.GetProperty);

                var folderList = new List<OutlookCalendarFolder>();

                // Starts at level 0 with an empty path, so top-level folder names appear without a
                // prefix.
                CollectCalendarFolders(folderList, "", folders, 0);

                Marshal.ReleaseComObject(nameSpace);
                Marshal.ReleaseComObject(folders);

                return folderList;
            }
            finally
            {
                if (outlookApplication != null)
                {
                    Marshal.ReleaseComObject(outlookApplication);
                }
            }
        }

        /// <summary>
        /// Walks the collection passed as folder with GetFirst and GetNext, adding each calendar
        /// child with its path "parent &gt; name" and its EntryID. Recursion goes into calendar
        /// folders at any depth, but into other folders only at levels 0 and 1. Example: in Mailbox
        /// (level 0) &gt; Inbox (level 1) &gt; Archive (level 2), Archive is listed if it is a
        /// calendar, and its own children are visited only in that case.
        /// </summary>
        private static void CollectCalendarFolders(List<OutlookCalendarFolder> list, string name, object folder, int level)
        {
            object subFolder = CallComMember(folder, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);

            while (subFolder != null)
            {
                // A failure on one child is logged and the walk continues with the next sibling;
                // the finally block releases the child and advances in both cases.
                try
                {
                    object folderType = CallComMember(subFolder, "DefaultItemType", System.Reflection.BindingFlags.GetProperty);
                    object folderName = CallComMember(subFolder, "Name", System.Reflection.BindingFlags.GetProperty);
                    object folderId = CallComMember(subFolder, "EntryID", System.Reflection.BindingFlags.GetProperty);

                    if ((int)folderType == 1 /* olAppointmentItem */)
                    {
                        list.Add(new OutlookCalendarFolder { Name = string.IsNullOrEmpty(name) ? folderName.ToString() : name + " > " + (folderName == null ? null : folderName.ToString()), Id = folderId.ToString() });
                    }

                    object subSubFolder = CallComMember(subFolder, "Folders", System.Reflection.BindingFlags.GetProperty);
                    if ((int)folderType == 1 /* olAppointmentItem */ || level <= 1)
                    {
                        CollectCalendarFolders(list, string.IsNullOrEmpty(name) ? folderName.ToString() : name + " > " + (folderName == null ? null : folderName.ToString()), subSubFolder, level + 1);
                    }

                    Marshal.ReleaseComObject(subSubFolder);
                }
                catch (Exception exc)
                {
                    ApplicationLog.WriteError(exc);
                }
                finally
                {
                    Marshal.ReleaseComObject(subFolder);
                    subFolder = CallComMember(folder, "GetNext", System.Reflection.BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Late-binds through reflection on the object's runtime type, so no Outlook interop types
        /// are referenced here; obj must not be null, since GetType is called on it.
        /// </summary>
        private static object CallComMember(object obj, string name, System.Reflection.BindingFlags flags, params object[] args)
        {
            return obj.GetType().InvokeMember(name, flags, null, obj, args);
        }
    }
}

/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into Activity
 * objects clipped to a time window. It also lists the calendar folders that can be chosen.
 * GetEvents first turns Outlook categories into groups held in an OutlookGroups list. Then, for
 * each calendar, it sets that calendar's default group, restricts the items to the window, walks
 * them with GetFirst/GetNext and gives each activity a group, either from its first category or
 * from its subject compared case-insensitively. GetAllCalendarFolders walks the folder tree
 * recursively and collects appointment folders with slash-separated paths. Every member access
 * goes through InvokeMethod, and most COM objects are released with Marshal.ReleaseComObject once
 * used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity per appointment that overlaps the window from..to; all-day
        /// appointments stretch to cover the whole window. getNewGroup and getNewActivity are
        /// factories for the objects returned, and dayStartShift is used only to test all-day
        /// appointments.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars,
                                 bool useCategories,
                                 Func<Group> getNewGroup,
                                 Func<Activity> getNewActivity,
                                 DateTime from,
                                 DateTime to,
                                 TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally block can release it even when a later COM
            // call throws.
            object outlookObject = null;
            try
            {
                try
                {
                    try
                    {
                        // Attaches to a running Outlook first; a COMException here falls to the
                        // outer catch, which creates a new instance from the same ProgID.
                        outlookObject = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        // Only a FileNotFoundException whose message names this DLL path gets one
                        // more attempt; any other missing file is rethrown. If the retry throws a
                        // COMException, the outer catch still creates a new instance.
                        if (!ex.Message.Contains(@"OLBackgroundServices\OLMAPI32.DLL"))
                            throw;
                        ApplicationLog.WriteError(ex);
                        outlookObject = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    outlookObject = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }


                var sessionObject = InvokeMethod(outlookObject, "Session", BindingFlags.GetProperty);
                var activities = new List<Activity>();
                var outlookGroups = new OutlookGroups();

                // The MAPI namespace supplies the categories and the default calendar, while the
                // session object is used for lookups by folder ID.
                var nameSpaceObject = InvokeMethod(outlookObject, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                try
                {
                    // Each category becomes a group whose DisplayName, SourceId and DisplayKey are
                    // all the category name, because GetGroup later matches on DisplayName. A
                    // COMException anywhere in this block is swallowed, so only the per-calendar
                    // default groups remain and categorized items fall back to them.
                    var categoryObjects = (System.Collections.IEnumerable)InvokeMethod(nameSpaceObject, "Categories", BindingFlags.GetProperty);
                    foreach (var categoryObject in categoryObjects)
                    {
                        var group = getNewGroup();
                        group.DisplayName = InvokeMethod(categoryObject, "Name", BindingFlags.GetProperty).ToString();
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMethod(categoryObject, "Color", BindingFlags.GetProperty));

                        group.SourceId = group.DisplayName;
                        group.DisplayKey = group.DisplayName;
                        outlookGroups.Add(group);
                    }

                    Marshal.ReleaseComObject(categoryObjects);
                }
                catch (COMException)
                {
                }


                // Keeps items that overlap the window: with from 09:00 and to 17:00, an item from
                // 08:00 to 10:00 passes (08:00 < 17:00 and 10:00 > 09:00), but one from 17:00 to
                // 18:00 does not. Dates are written in the current culture's "g" short format.
                var filter = "[Start] < '" + to.ToString("g") + "' AND [End] > '" + from.ToString("g") + "'";


                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A null OutlookCalendarId means the default calendar folder; otherwise the
                    // folder is looked up by the entry ID stored for that calendar.
                    var folderNameSpaceObject = outlookCalendar.OutlookCalendarId == null
                                                    ? InvokeMethod(nameSpaceObject, "GetDefaultFolder", BindingFlags.InvokeMethod, 9 /*olFolderCalendar*/)
                                                    : InvokeMethod(sessionObject, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);

                    var appointments = InvokeMethod(folderNameSpaceObject, "Items", BindingFlags.InvokeMethod);
                    // Sort and IncludeRecurrences are set on the collection before Restrict, so
                    // the restricted set is ordered by start time and yields recurring
                    // appointments as separate occurrences.
                    InvokeMethod(appointments, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    InvokeMethod(appointments, "IncludeRecurrences", BindingFlags.SetProperty, true);


                    // SetDefaultGroup replaces the previous calendar's default in outlookGroups,
                    // so uncategorized items go to the group of the calendar they came from.
                    var timelineGroup = getNewGroup();
                    timelineGroup.DisplayName = outlookCalendar.Name;
                    timelineGroup.SourceId = outlookCalendar.OutlookCalendarId;
                    timelineGroup.DisplayKey = timelineGroup.DisplayName;
                    timelineGroup.Color = outlookCalendar.Color;
                    outlookGroups.SetDefaultGroup(timelineGroup);

                    var restrictedAppointments = InvokeMethod(appointments, "Restrict", BindingFlags.InvokeMethod, filter);
                    var appointmentObject = InvokeMethod(restrictedAppointments, "GetFirst", BindingFlags.InvokeMethod);
                    // Created per calendar, so the same subject in two calendars produces two
                    // separate groups.
                    var groupsBySubject = new Dictionary<string, Group>();
                    while (appointmentObject != null)
                    {
                        var start = (DateTime)InvokeMethod(appointmentObject, "Start", BindingFlags.GetProperty);
                        var end = (DateTime)InvokeMethod(appointmentObject, "End", BindingFlags.GetProperty);

                        var isAllDay = (bool)InvokeMethod(appointmentObject, "AllDayEvent", BindingFlags.GetProperty);

                        // Timed items are checked again against the window with inclusive bounds,
                        // and items of zero or negative length are dropped. An all-day item is
                        // kept when its start, converted by FromUnshiftedDateTime, is not later
                        // than from.AsStartDate(dayStartShift).
                        if ((!isAllDay && start <= to && end >= from && start < end) ||
                            (isAllDay && start.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)))
                        {
                            var title = InvokeMethod(appointmentObject, "Subject", BindingFlags.GetProperty).ToString();
                            var organizer = InvokeMethod(appointmentObject, "Organizer", BindingFlags.GetProperty).ToString();
                            var location = InvokeMethod(appointmentObject, "Location", BindingFlags.GetProperty).ToString();
                            var entryId = InvokeMethod(appointmentObject, "EntryID", BindingFlags.GetProperty).ToString();
                            var description = InvokeMethod(appointmentObject, "Body", BindingFlags.GetProperty).ToString();

                            var activity = getNewActivity();
                            activity.SourceId = entryId;
                            // For example, the subject "Standup" with location "Room 2" gives
                            // "Standup @Room 2"; an empty location adds nothing.
                            activity.DisplayName = title + (!string.IsNullOrEmpty(location) ? " @" + location : "");
                            var categories = InvokeMethod(appointmentObject, "Categories", BindingFlags.GetProperty).ToString();
                            if (useCategories)
                            {
                                // Only the first comma-separated category counts; with no
                                // categories, or none that match, the calendar's default group is
                                // used.
                                activity.Group = outlookGroups.GetGroup(categories);
                            }
                            else
                            {
                                // Keyed by the lower-cased subject, so "Standup" and "standup"
                                // share one group, whose name and colour come from whichever
                                // casing was seen first.
                                if (!groupsBySubject.ContainsKey(title.ToLower())) {
                                    var group = getNewGroup();
                                    group.DisplayName = title;
                                    group.DisplayKey = group.DisplayName;
                                    group.Color = RandomColorGenerator.GetRandomColor(title);
                                    group.SourceId = title;
                                    groupsBySubject.Add(title.ToLower(), group);
                                }
                                activity.Group = groupsBySubject[title.ToLower()];
                            }
                            // Organizer and body give "Organizer: X", a newline, then the body;
                            // organizer only gives "Organizer: X"; body only gives the body;
                            // neither gives "".
                            string tooltip = !string.IsNullOrEmpty(organizer) || !string.IsNullOrEmpty(description)
                                ? !string.IsNullOrEmpty(organizer)
                                      ? !string.IsNullOrEmpty(description)
                                            ? "Organizer: " + organizer + Environment.NewLine + description
                                            : "Organizer: " + organizer
                                      : description
                                : "";
                            activity.TooltipDescription = tooltip;
                            // DetailsDescription and the final TooltipDescription are both built
                            // from the raw tooltip string, not from each other.
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltip);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltip);

                            if (isAllDay)
                            {
                                // All-day activities span the entire requested window and are
                                // marked active, whatever their real dates are.
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = true;
                            }
                            else
                            {
                                // Timed activities are clipped to the window: with a window of
                                // 09:00–17:00, an item from 08:00 to 10:00 becomes 09:00–10:00.
                                activity.StartTime = (from > start) ? from : start;
                                activity.EndTime = (to < end) ? to : end;
                            }


                            activities.Add(activity);
                        }
                        // The current item is released before GetNext is called; the loop ends
                        // when GetNext returns null.
                        Marshal.ReleaseComObject(appointmentObject);
                        appointmentObject = InvokeMethod(restrictedAppointments, "GetNext", BindingFlags.InvokeMethod);
                    }
                    Marshal.ReleaseComObject(restrictedAppointments);
                    Marshal.ReleaseComObject(appointments);
                    Marshal.ReleaseComObject(folderNameSpaceObject);
                }

                Marshal.ReleaseComObject(nameSpaceObject);
                Marshal.ReleaseComObject(sessionObject);

                return activities.ToArray();
            }
            finally
            {
                if (outlookObject != null)
                    Marshal.ReleaseComObject(outlookObject);
            }
        }


        /// <summary>
        /// Creates an Outlook instance without trying to attach to a running one, and throws
        /// InvalidOperationException when the ProgID is not registered. It walks the top-level
        /// folder collection and returns each appointment folder's path and entry ID; that ID is
        /// what GetEvents passes to GetFolderFromID.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;
            try
            {
                Type outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null)
                    throw new InvalidOperationException("Outlook is not installed");
                outlook = Activator.CreateInstance(outlookType);
                var nameSpace = InvokeMethod(outlook, "Session", BindingFlags.GetProperty);
                var folder = InvokeMethod(nameSpace, "Folders", BindingFlags.GetProperty);
                var folders = new List<OutlookCalendarFolder>();
                RecursiveAddFolders(folders, "", folder, 0);
                Marshal.ReleaseComObject(nameSpace);
                Marshal.ReleaseComObject(folder);
                return folders;
            }
            finally
            {
                if (outlook != null)
                    Marshal.ReleaseComObject(outlook);
            }
        }


        /// <summary>
        /// Walks one Folders collection with GetFirst/GetNext and adds appointment folders as
        /// "basePath / name". It always descends below appointment folders, but below other folders
        /// only while depth is 0 or 1. So "Mailbox / Inbox / Meetings" is reached, but a calendar
        /// under "Mailbox / Inbox / Archive" is not.
        /// </summary>
        private static void RecursiveAddFolders(List<OutlookCalendarFolder> folders, string basePath, object folder, int depth)
        {
            var subFolder = InvokeMethod(folder, "GetFirst", BindingFlags.InvokeMethod);
            while (subFolder != null)
            {
                // An error on a single folder is logged and that folder is skipped; the finally
                // block still releases it and moves on, so the walk continues with its siblings.
                try
                {
                    var type = InvokeMethod(subFolder, "DefaultItemType", BindingFlags.GetProperty);
                    var name = InvokeMethod(subFolder, "Name", BindingFlags.GetProperty);
                    if (((int)type) == 1 /*olAppointmentItem*/)
                    {
                        var entryId = InvokeMethod(subFolder, "EntryID", BindingFlags.GetProperty);
                        folders.Add(new OutlookCalendarFolder { Name = string.IsNullOrEmpty(basePath) ? name.ToString() : (basePath + " / " + name?.ToString()), Id = entryId.ToString() });
                    }

                    var subFolders = InvokeMethod(subFolder, "Folders", BindingFlags.GetProperty);
                    if (((int)type) == 1 /*olAppointmentItem*/ || depth <= 1)
                        RecursiveAddFolders(folders, string.IsNullOrEmpty(basePath) ? name.ToString() : (basePath + " / " + name?.ToString()), subFolders, depth + 1);
                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(subFolder);
                    subFolder = InvokeMethod(folder, "GetNext", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Makes every late-bound call through Type.InvokeMember, where the flags choose between
        /// calling a method, getting a property and setting one.
        /// </summary>
        private static object InvokeMethod(object obj, string methodName, BindingFlags flags, params object[] args)
        {
            return obj.GetType().InvokeMember(methodName, flags, null, obj, args);
        }
    }
}

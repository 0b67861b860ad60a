/*
 * Reads a user's Google calendars and events for a timeline through the Calendar API with
 * read-only access. Each public call first gets an OAuth credential for the timeline key, which is
 * cached in a file data store under the key path, and then builds a short-lived CalendarService.
 * Calendar lists and event lists are read page by page until the last page. The calendar color
 * palette is kept in CalendarColors between calls, and event loading fills it first if it is still
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using ClientPlugins.Timelines.GoogleCalendar.ViewModels;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Json;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.Util.Store;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Shared.Helpers;
using ColorDefinition = Google.Apis.Calendar.v3.Data.ColorDefinition;
using ColorHelper = Finkit.ManicTime.Shared.Helpers.ColorHelper;
using File = System.IO.File;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Google Calendar service wrapper
    /// </summary>
    public class GoogleCalendarService
    {
        /// <summary>
        /// Calendar palette keyed by color id. GetColors fills it, and the event grouping looks up
        /// each calendar's ColorId here.
        /// </summary>
        public IDictionary<string, ColorDefinition> CalendarColors { get; set; }
        private readonly FileDataStore _fileDataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;

        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = "YOUR_CLIENT_SECRET";
            _clientId = "YOUR_CLIENT_ID";
            // Passing true makes the store use keyPath as a full folder path rather than a folder
            // under the user's application data.
            _fileDataStore = new FileDataStore(keyPath, true);
        }

        public async Task GetColors(string timelineKey)
        {
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            using var calendarService = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "ManicTime Google Calendar Timeline Plugin"
            });

            // The response holds both calendar and event palettes. Only the calendar palette is
            // kept.
            var colors = await calendarService.Colors.Get().ExecuteAsync();
            CalendarColors = colors.Calendar;
        }

        /// <summary>
        /// The timeline key is the user name under which the token is stored, so each timeline
        /// keeps its own token. When no token is stored, the broker asks the user to sign in and
        /// grant access in a browser. After that it reuses the stored token and refreshes it when
        /// needed.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var secrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };

                // Only read access is requested. Any token stored under this key carries just this
                // scope.
                string[] scopes = { CalendarService.Scope.CalendarReadonly };
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, scopes, timelineKey, cancellationToken, _fileDataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // The original exception is not kept as the inner exception.
                throw new Exception("Unable to find Google Calendar timeline logon credentials.");
            }
        }

        public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // The palette is loaded once per instance. Later calls reuse it until it is replaced.
            if (CalendarColors == null)
            {
                await GetColors(timelineKey);
            }

            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            using var calendarService = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "ManicTime Google Calendar Timeline Plugin"
            });

            var calendarList = await GetCalendarList(calendarService);
            // When calendarIds is null, the comparison gives null rather than true, so no calendar
            // matches and an empty array is returned. Ids that are not in the user's list are
            // ignored.
            var calendarEntries = calendarList.Items.Where(entry => calendarIds?.Contains(entry.Id) == true);
            List<CalendarGroup> calendarGroups = new List<CalendarGroup>();
            foreach (var calendarEntry in calendarEntries)
            {
                // Each selected calendar is fetched in turn, one after another.
                var events = await this.GetCalendarEvents(calendarService, calendarEntry.Id, from, to);
                CalendarGroup calendarGroup = new CalendarGroup()
                {
                    Id  = calendarEntry.Id, 
                    Title = calendarEntry.Summary, 
                    Color = CalendarColors[calendarEntry.ColorId].Background.ToRgb(),
                    CalendarEvents = events.Items.Select(googleEvent =>CalendarEvent.FromGoogleEvent(googleEvent, calendarEntry.TimeZone)).ToArray()
                };
                calendarGroups.Add(calendarGroup);
            }

            return calendarGroups.ToArray();
        }

        public async Task<Events> GetCalendarEvents(CalendarService service, string calendarId, DateTime from, DateTime to)
        {
            var request = service.Events.List(calendarId);
            request.TimeMin = from;
            request.TimeMax = to;
            // Setting SingleEvents expands recurring events into their separate occurrences within
            // the time range.
            request.SingleEvents = true;
            // The events come a page at a time; each next page is read through the previous
            // page's token.
            return new Events { Items = await new PageStreamer<Event, EventsResource.ListRequest, Events, string>(
                (pageRequest, token) => pageRequest.PageToken = token, page => page.NextPageToken, page => page.Items).FetchAllAsync(request, CancellationToken.None) };
        }

        /// <summary>
        /// The user's calendar list with the entries of every page.
        /// </summary>
        private async Task<CalendarList> GetCalendarList(CalendarService service)
        {
            // Works the same way as the event paging: each request is sent with the previous
            // page's token until there is no next token.
            return new CalendarList { Items = await new PageStreamer<CalendarListEntry, CalendarListResource.ListRequest, CalendarList, string>(
                (pageRequest, token) => pageRequest.PageToken = token, page => page.NextPageToken, page => page.Items).FetchAllAsync(service.CalendarList.List(), CancellationToken.None) };
        }

        private Color GetColor(int argb)
        {
            // The packed integer is split into its parts, so 0xFF336699 gives A=255, R=0x33,
            // G=0x66 and B=0x99.
            var c = System.Drawing.Color.FromArgb(argb);
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// The result is the whole calendar list, with no filtering.
        /// </summary>
        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            using var calendarService = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "ManicTime Google Calendar Timeline Plugin"
            });

            var calendarList = await GetCalendarList(calendarService);
            return calendarList.Items.Select(GetCalendarListItem).ToArray();
        }

        private GoogleCalendarListItem GetCalendarListItem(CalendarListEntry entry)
        {
            // Every calendar starts checked. Its color comes from the entry's own background
            // color, not from the shared palette.
            return new GoogleCalendarListItem()
            {
                IsChecked = true, Summary = entry.Summary, Id = entry.Id, Description = entry.Description,
                BackgroundColor = new SolidColorBrush(GetColor(entry.BackgroundColor.ToArgb()))
            };
        }
    }
}

/*
 * Runs a one-page wizard step that connects a Google account and chooses which calendars a Google
 * Calendar timeline shows. For a new timeline, the authorize command gets OAuth credentials under
 * a key made once per instance, then loads that account's calendar list. For an existing timeline,
 * the list is loaded when the view loads, using the timeline's own key, and its saved calendars
 * are pre-checked. When the wizard advances, the title and checked calendars are written on the UI
 * dispatcher to a new or existing timeline, which is then added to or updated in the wizard state.
 */
using ClientPlugins.Timelines.GoogleCalendar.ViewModels;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Di;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// The same key is used to fetch credentials and becomes the TimelineKey of a newly created
        /// timeline, so a later edit of that timeline loads its calendar list with the key the
        /// credentials were obtained under.
        /// </summary>
        private readonly string sourceAccountKey = Guid.NewGuid().ToString();
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private Google.Apis.Auth.OAuth2.UserCredential credential;
        /// <summary>
        /// Holds a value only while OnAuthorize is awaiting credentials; OnCancel uses it to tell
        /// whether there is a request to abort.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            Name = Translation.Current["GoogleCalendarTimelineTypeName"];
            Title = Translation.Current["GoogleCalendarTimelineTypeName"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(OnAuthorize);
        }

        public DelegateCommand AuthorizeCommand
        {
            get => authorizeCommand;
            private set => authorizeCommand = value;
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                {
                    return;
                }

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;

            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }

                error = value;
                // The change is announced under ConnectionSuccessful, whose value depends on
                // Error, rather than under Error itself.
                ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                {
                    return;
                }

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                {
                    return;
                }

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// Example: on a new timeline with a credential and no error this is true; once any error
        /// is set it stays false until Error changes again.
        /// </summary>
        public bool ConnectionSuccessful => (State.EditedTimeline != null || credential != null) && Error == null;

        /// <summary>
        /// For an existing timeline, the title falls back to the default name when the display name
        /// is empty, and a failed list load is reported through Error instead of propagating from
        /// this async void handler.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? State.EditedTimeline.DisplayName
                    : Translation.Current["Timeline_GoogleCalendarName"];

                try
                {
                    await RefreshCalendarList();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // An edited timeline keeps the key it was created with, so authorizing again under
            // this instance's new key is only allowed for new timelines.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// A cancelled request is ignored without an error, while any other failure also clears the
        /// credential so ConnectionSuccessful turns false.
        /// </summary>
        private async void OnAuthorize()
        {
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                cancellationTokenSource = new CancellationTokenSource();

                await OnRefreshConnection(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                credential = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Clearing the source here makes OnCancel do nothing once authorization has ended.
                cancellationTokenSource = null;
            }

            try
            {
                // This runs after the finally block, so the list is requested however
                // authorization ended, and a failure here is reported separately.
                await RefreshCalendarList();
            }
            catch (Exception ex)
            {
                Error = ex;
            }
            // The credential field raises no change of its own, so ConnectionSuccessful is
            // announced here after it may have changed.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = false;
        }

        /// <summary>
        /// Example: saved calendars ["a","c"] and a fetched list a, b, c leave a and c checked; if
        /// the request throws, CalendarListVisible is not set.
        /// </summary>
        private async Task RefreshCalendarList()
        {
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(sourceAccountKey);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);
                if (timeline.CalendarsToShow != null)
                {
                    // The items already assigned to CalendarList are changed in place, so no
                    // further CalendarList change is raised.
                    CalendarList.Each(x =>
                    {
                        if (timeline.CalendarsToShow.Contains(x.Id))
                        {
                            x.IsChecked = true;
                        }
                    });
                }
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// Stores the credential for ConnectionSuccessful and UpdateTimeline; the returned flag is
        /// not used by OnAuthorize.
        /// </summary>
        private async Task<bool> OnRefreshConnection(CancellationToken cancellationToken)
        {
            credential = await googleCalendarService.GetCredentialsAsync(sourceAccountKey, cancellationToken);
            return credential != null;
        }

        /// <summary>
        /// Returns false to keep the wizard on this page: silently for a new timeline without a
        /// credential, or with an error when no calendar is checked.
        /// </summary>
        private bool UpdateTimeline()
        {
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null)
            {
                if (credential == null)
                {
                    return false;
                }

                timeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarTimelineType.TypeName,
                    GoogleCalendarTimelineType.GoogleCalendarSourceName);

                timeline.SourceAddress = "";
                timeline.TimelineKey = sourceAccountKey;
                timeline.SourceTypeName = GoogleCalendarTimelineType.TypeName;
            }

            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Timeline_GoogleCalendarName"];
            timeline.UpdateInterval = TimeSpan.FromMinutes(1);
            // A list that was never loaded, for example when the list request failed, has no
            // calendar to show.
            var calendarsToShow = CalendarList?.Where(s => s.IsChecked).ToArray() ?? Array.Empty<GoogleCalendarListItem>();
            // Example: a list of three calendars with none checked produces the error and shows
            // the connection status again.
            if (!calendarsToShow.Any())
            {
                Error = new ArgumentException(Translation.Current["ErrorAtLeastOneCalendar"]);
                ConnectionStatusVisible = true;
                return false;
            }

            timeline.CalendarsToShow = calendarsToShow.Select(c => c.Id).ToArray();

            // The state is checked instead of the local variable, because the local now holds the
            // newly created timeline.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }

        /// <summary>
        /// There is no further page, matching IsLastPage.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Only acts while authorization is running: it aborts the pending credential request and
        /// closes with Cancel; otherwise nothing happens.
        /// </summary>
        protected override void OnCancel()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // UpdateTimeline sets bound properties and can show an error, so it is run through the
            // UI dispatcher; wrapping the blocking Invoke in a task lets the caller await the
            // result.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => UpdateTimeline()));
        }
    }
}

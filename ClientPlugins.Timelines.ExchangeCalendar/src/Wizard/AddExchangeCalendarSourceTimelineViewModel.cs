/*
 * View model for a single-page wizard that adds or edits an Exchange calendar timeline, exposing
 * title, update interval and connection status to the view with change notification. When an
 * existing timeline is loaded, it copies that timeline's name and interval, pushes any stored
 * access token into the shared credentials, and starts a connection test. The test refreshes the
 * token silently and fetches today's calendar items, recording either success or the exception.
 * Page validation is started on a worker thread but marshalled back to the UI dispatcher, where it
 * normalizes the interval before running the internal connection check.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Authentication authentication;
        /// <summary>
        /// Shared credentials object; OnViewLoaded writes the edited timeline's token into it
        /// before testing the connection.
        /// </summary>
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService calendarService;
        private readonly IPE passwordProtection;
        private readonly GlobalAppSettings globalAppSettings;
        /// <summary>
        /// Set to true only when an existing timeline is loaded; TestConnection passes its negation
        /// to RefreshTokenSilentlyAsync.
        /// </summary>
        private bool check;
        private DelegateCommand testConnectionCommand;
        /// <summary>
        /// Interval kept as text; for an edited timeline it holds the stored interval in seconds.
        /// </summary>
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        /// <summary>
        /// Last exception raised by TestConnection, cleared at the start of each attempt.
        /// </summary>
        private Exception error;
        public DelegateCommand TestConnectionCommand
        {
            get { return testConnectionCommand; }
            set { testConnectionCommand = value; }
        }
        public string UpdateInterval
        {
            get { return updateInterval; }
            set
            {
                // Returning early on an equal value avoids raising PropertyChanged when nothing
                // changed; the other setters follow the same pattern.
                if (updateInterval == value) return;
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }
        public string Title
        {
            get { return title; }
            set
            {
                if (title == value) return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }
        public bool IsAuthSuccess
        {
            get { return isAuthSuccess; }
            set
            {
                if (isAuthSuccess == value) return;
                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }
        public Exception Error
        {
            get { return error; }
            set
            {
                // For Exception, == compares references, so only assigning the same instance again
                // is skipped.
                if (error == value) return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }
        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService, IPE passwordProtection, GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.calendarService = office365CalendarService;
            this.passwordProtection = passwordProtection;
            this.globalAppSettings = globalAppSettings;
            Name = Translation.Current["Exchange Calendar"];
            Title = Translation.Current["Exchange Calendar"];
            // Default interval text; when editing, OnViewLoaded replaces it with the stored value.
            UpdateInterval = "240";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            // CanExecute is fixed at true, so the test command is always available.
            TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
        }

     
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Only edit mode changes anything here; a new timeline keeps the constructor defaults.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["Exchange Calendar"]
                    : State.EditedTimeline.DisplayName;
                // The cast throws InvalidCastException if the edited timeline is not an
                // ExchangeCalendarTimeline.
                var settings = (ExchangeCalendarTimeline)State.EditedTimeline;
                // For example, a stored interval of 4 hours becomes the text "14400".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                // The global credentials are updated only when the timeline has a stored token.
                if (settings.AccessToken != null)
                {
                    credentials.SetGlobalCredentialsFromTimelineOptions(settings);
                }

                check = true;
                TestConnection();
            }
        }

        /// <summary>
        /// Declared async void, so every exception is caught inside; ConfigureAwait(false) lets the
        /// property updates after the first await run off the calling context.
        /// </summary>
        private async void TestConnection()
        {
            try
            {
                // Error and status are reset first so that a previous failure is hidden while the
                // test runs.
                Error = null;
                ConnectionStatusVisible = false;
                await authentication.RefreshTokenSilentlyAsync(!check).ConfigureAwait(false);
                // Both bounds are today's date; the fetched items are discarded, and only a call
                // that completes without throwing counts as success.
                var dateFrom = Clock.Now().Date;
                var dateTo = Clock.Now().Date;
                await calendarService.GetCalendarItems(dateFrom, dateTo,
                    null);
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                // On failure, the exception is kept for the view, logged, and the status area is
                // shown.
                Error = ex;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(ex);
                ConnectionStatusVisible = true;
            }

        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The check runs through Task.Run, but its body is marshalled to the UI thread in
            // CanMoveToNextPageInternal.
            return Task.Run(CanMoveToNextPageInternal);
        }

        /// <summary>
        /// An edited timeline keeps its stored color; a new one gets the fixed RGB value (33, 150,
        /// 243).
        /// </summary>
        private int GetTimelineColor()
        {

            if (State.EditedTimeline is not null)
            {
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                return timeline.Color;
            }
            else
            {
                return ColorHelper.RgbValuesToColor(33, 150, 243);
            }
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // No following page; together with IsLastPage this makes the wizard finish on this
            // page.
            return null;
        }

        public override bool IsLastPage => true;

        private bool CanMoveToNextPageInternal()
        {
            // Dispatcher.Invoke runs synchronously on the UI thread because the bound properties
            // are read and written here.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                // Empty or non-numeric text, such as "abc", is replaced with "120", and validation
                // continues.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out int intUpdateInterval))
                {
                    UpdateInterval = "120";
                }

                // The page can finish only when TestConnectionInternal returns true; otherwise the
                // connection status is shown and the move is refused.
                if (TestConnectionInternal()) return true;

                ConnectionStatusVisible = true;
                return false;
            });
        }


    }
}

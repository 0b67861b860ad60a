using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// Lists Outlook's calendar folders to pick from and saves the checked ones into a new or the
/// edited timeline.
/// </summary>
public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private string title;
    private bool useCategories;
    /// <summary>
    /// This starts empty, so UpdateTimeline and the edit loop still work when listing the folders
    /// fails.
    /// </summary>
    private OutlookCalendarModelItem[] calendars = Array.Empty<OutlookCalendarModelItem>();
    private Exception error;

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
    {
        this.timelineFactory = timelineFactory;
        Name = Translation.Current["Outlook Calendar"];
        Title = Translation.Current["Outlook Calendar"];
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
    }

    public string Title
    {
        get => title;
        set
        {
            // The change notice is raised only on a real change. For Calendars, below, that means
            // a different array reference.
            if (title == value) return;
            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool UseCategories
    {
        get => useCategories;
        set
        {
            if (useCategories == value) return;
            useCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    public OutlookCalendarModelItem[] Calendars
    {
        get => calendars;
        set
        {
            if (calendars == value) return;
            calendars = value;
            OnPropertyChanged(nameof(Calendars));
        }
    }

    public Exception Error
    {
        get => error;
        set
        {
            if (error == value) return;
            error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        try
        {
            // A listing failure is logged and shown, and Calendars keeps its previous value. The
            // stored settings below are still loaded.
            Calendars = OutlookCalendarImporter.GetAllCalendarFolders()
                .Select(folder => new OutlookCalendarModelItem { OutlookCalendarFolder = folder })
                .ToArray();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            Error = ex;
        }

        if (State.EditedTimeline is OutlookCalendarTimeline timeline)
        {
            // An empty stored name keeps the default translated title.
            Title = string.IsNullOrEmpty(timeline.DisplayName) ? Title : timeline.DisplayName;
            UseCategories = timeline.UseCategories;
            foreach (var item in Calendars)
            {
                // Folders are matched by Id. A stored calendar that Outlook no longer lists has no
                // item to check, so the next save drops it.
                item.IsChecked = timeline.OutlookCalendars.Any(c => c.OutlookCalendarId == item.OutlookCalendarFolder.Id);
            }
        }
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        // This is the only page, so there is no next one.
        return null;
    }

    public override bool IsLastPage => true;

    public override Task<bool> CanMoveToNextPage()
    {
        // UpdateTimeline reads Calendars and sets Error, which is bound to the view, so it runs on
        // the UI thread. Task.Run keeps the caller from blocking on Invoke; the task's result is
        // UpdateTimeline's.
        return Task.Run(() => Application.Current.Dispatcher.Invoke(UpdateTimeline));
    }

    private bool UpdateTimeline()
    {
        var checkedFolders = Calendars.Where(c => c.IsChecked).Select(c => c.OutlookCalendarFolder).ToArray();
        // When nothing is checked, nothing is saved and the wizard stays on the page.
        if (!checkedFolders.Any())
        {
            Error = new ArgumentException(Translation.Current["ErrorAtLeastOneCalendar"]);
            return false;
        }

        var timeline = (OutlookCalendarTimeline)State.EditedTimeline
                       ?? (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
        timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Outlook Calendar"] : Title;
        timeline.UseCategories = UseCategories;
        // The whole list is rebuilt on each save. Every checked calendar gets a new entry and a
        // newly generated colour.
        timeline.OutlookCalendars = checkedFolders
            .Select(folder => new OutlookCalendar
            {
                Name = folder.Name,
                OutlookCalendarId = folder.Id,
                Color = RandomColorGenerator.GetRandomColor(folder.Name)
            })
            .ToList();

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
}

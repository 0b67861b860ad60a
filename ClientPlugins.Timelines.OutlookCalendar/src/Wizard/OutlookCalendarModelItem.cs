/*
 * Bindable wrapper pairing a calendar folder with a checked flag, raising PropertyChanged whenever
 * either value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
    private bool isChecked;
    private OutlookCalendarFolder outlookCalendarFolder;

    public bool IsChecked
    {
        get => this.isChecked;
        set
        {
            // Returning early on an unchanged value avoids redundant change notifications to bound
            // views.
            if (this.isChecked == value)
            {
                return;
            }

            this.isChecked = value;

            OnPropertyChanged(nameof(this.IsChecked));
        }
    }

    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get => this.outlookCalendarFolder;
        set
        {
            if (this.outlookCalendarFolder == value)
            {
                return;
            }

            this.outlookCalendarFolder = value;

            OnPropertyChanged(nameof(this.OutlookCalendarFolder));
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Starting with an empty delegate means the event always has at least one handler, even before
    /// any subscriber attaches.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
}

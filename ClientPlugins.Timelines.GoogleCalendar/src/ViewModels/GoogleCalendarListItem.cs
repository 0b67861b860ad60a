using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.ViewModels;

/// <summary>
/// One calendar of the account in the wizard's list; raises change notifications so bindings update.
/// </summary>
public class GoogleCalendarListItem : INotifyPropertyChanged
{
    private bool isChecked;

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            if (isChecked == value)
            {
                return;
            }

            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public string Id { get; set; }

    public string Summary { get; set; }

    public string Description { get; set; }

    public Brush BackgroundColor { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;
}

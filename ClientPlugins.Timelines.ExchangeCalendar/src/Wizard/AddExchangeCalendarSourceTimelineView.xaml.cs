/*
 * Code-behind for a WPF view whose constructor only loads the layout defined in its XAML.
 */
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard {

    /// <summary>
    /// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl
    {
        public AddExchangeCalendarSourceTimelineView()
        {
            // The WPF build generates InitializeComponent from the XAML, and without this call the
            // view's controls would never be created.
            InitializeComponent();
        }
    }
}

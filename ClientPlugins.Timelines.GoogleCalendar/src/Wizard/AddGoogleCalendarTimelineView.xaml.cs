/*
 * Code-behind for a wizard view whose constructor only loads its XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;
using Microsoft.Win32;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            InitializeComponent();
        }
    }
}

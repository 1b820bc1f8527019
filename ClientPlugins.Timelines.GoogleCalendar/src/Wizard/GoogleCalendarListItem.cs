using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// A calendar in the wizard's list, checked to be shown on the timeline.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public string Id { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        public Brush BackgroundColor { get; set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value)
                    return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

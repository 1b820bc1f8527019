using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// A calendar in the wizard's list, checked to be shown on the timeline.
    /// </summary>
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public string Id { get; set; }

        public string Name { get; set; }

        public Color CalendarColor { get; set; }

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

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

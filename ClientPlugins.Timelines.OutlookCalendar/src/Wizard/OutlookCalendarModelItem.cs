/*
 * Pairs a calendar folder with a checked flag and raises PropertyChanged when either property gets
 * a different value.
 */
using System.ComponentModel;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private OutlookCalendarFolder _outlookCalendarFolder;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Assigning the current value returns early, so bindings get no event for it.
                if (_isChecked == value)
                    return;
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return _outlookCalendarFolder; }
            set
            {
                // For a class this is reference equality, unless the folder type overloads ==.
                if (_outlookCalendarFolder == value)
                    return;
                _outlookCalendarFolder = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts with an empty handler, so OnPropertyChanged can invoke the event without a null
        /// check.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged =
            (sender, args) => { };
    }
}

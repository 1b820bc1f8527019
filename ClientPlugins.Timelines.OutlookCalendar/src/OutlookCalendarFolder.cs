/*
 * Holds the display name and id of one Outlook calendar folder as plain settable properties.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        private string name;
        public string Name
        {
            get => name;
            set => name = value;
        }
        private string id;
        public string Id
        {
            get => id;
            set => id = value;
        }
    }
}

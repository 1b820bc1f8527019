using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private const string TitleKey = "WizardOutlookCalendarTimelineName";
        private readonly ITimelineFactory _timelineFactory;
        private string _title;
        private bool _useCategories;
        private Exception _error;
        private OutlookCalendarModelItem[] _calendarList;

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                    return;
                _title = value;
                OnPropertyChanged();
            }
        }

        public bool UseCategories
        {
            get { return _useCategories; }
            set
            {
                if (_useCategories == value)
                    return;
                _useCategories = value;
                OnPropertyChanged();
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value)
                    return;
                _error = value;
                OnPropertyChanged();
            }
        }

        public OutlookCalendarModelItem[] CalendarList
        {
            get { return _calendarList; }
            set
            {
                if (_calendarList == value)
                    return;
                _calendarList = value;
                OnPropertyChanged();
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            _timelineFactory = timelineFactory;
            Name = Translation.Current[TitleKey];
            Title = Translation.Current[TitleKey];
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            if (editedTimeline != null)
            {
                Title = editedTimeline.DisplayName;
                UseCategories = editedTimeline.UseCategories;
            }

            try
            {
                Error = null;
                CalendarList = OutlookCalendarImporter.GetAllCalendarFolders()
                    .Select(folder => new OutlookCalendarModelItem
                    {
                        OutlookCalendarFolder = folder,
                        IsChecked = editedTimeline != null && editedTimeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                CalendarList = new OutlookCalendarModelItem[0];
                Error = ex;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            return Task.FromResult(SaveTimeline());
        }

        private bool SaveTimeline()
        {
            var selectedItems = (CalendarList ?? new OutlookCalendarModelItem[0]).Where(x => x.IsChecked).ToArray();
            if (!selectedItems.Any())
            {
                Error = new ArgumentException("ErrorSelectCalendarFromTheListOfAvailableCalendars");
                return false;
            }

            var editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            var timeline = editedTimeline ?? (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
            var previousCalendars = timeline.OutlookCalendars;
            timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
            timeline.SourceAddress = string.Empty;
            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[TitleKey] : Title;
            timeline.UseCategories = UseCategories;
            timeline.OutlookCalendars = selectedItems
                .Select(x => new OutlookCalendar
                {
                    Name = x.OutlookCalendarFolder.Name,
                    OutlookCalendarId = x.OutlookCalendarFolder.Id,
                    Color = previousCalendars.FirstOrDefault(c => c.OutlookCalendarId == x.OutlookCalendarFolder.Id)?.Color
                            ?? RandomColorGenerator.GetRandomColor(x.OutlookCalendarFolder.Name)
                })
                .ToList();

            if (editedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);
            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }
}

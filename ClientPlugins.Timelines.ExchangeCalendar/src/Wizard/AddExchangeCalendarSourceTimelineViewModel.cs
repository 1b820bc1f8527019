/*
 * Drives a wizard page that creates or edits an Office 365 calendar timeline. On load for an
 * existing timeline, it restores stored credentials and starts a connection test. The test
 * refreshes the token silently, then loads the calendar list, pre-checking calendars the timeline
 * already uses. When the wizard asks to move on, the check runs on the UI dispatcher and
 * normalises the update interval. It then writes title, interval, color, credentials and the
 * checked calendar ids onto a new or existing timeline and adds or updates it in the wizard state.
 * `_isFirst` and `_cancellationTokenSource` are shared by the load, test and cancel paths.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel
        : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        /// <summary>
        /// Created at the start of each connection test and set back to null when it ends, so it is
        /// non-null only while a test is running; `OnCancel` relies on this.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public DelegateCommand TestConnectionCommand { get; set; }

        /// <summary>
        /// Seconds kept as text for binding; the constructor sets "120", and a non-integer value is
        /// reset to "120" during the next-page check.
        /// </summary>
        private string _updateInterval;

        public string UpdateInterval
        {
            get
            {
                return _updateInterval;
            }
            set
            {
                if (_updateInterval == value)
                {
                    return;
                }

                _updateInterval = value;
                OnPropertyChanged();
            }
        }
        private string _title;

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if (_title == value)
                {
                    return;
                }

                _title = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shown after a failed test, or after a failed next-page check unless the no-calendars
        /// message is already showing.
        /// </summary>
        private bool _connectionStatusVisible;

        public bool ConnectionStatusVisible
        {
            get
            {
                return _connectionStatusVisible;
            }
            set
            {
                if (_connectionStatusVisible == value)
                {
                    return;
                }

                _connectionStatusVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _isAuthSuccess;
        public bool IsAuthSuccess
        {
            get
            {
                return _isAuthSuccess;
            }
            set
            {
                if (_isAuthSuccess == value)
                {
                    return;
                }

                _isAuthSuccess = value;
                OnPropertyChanged();
            }
        }

        private Exception _error;
        public Exception Error
        {
            get
            {
                return _error;
            }
            set
            {
                if (_error == value)
                {
                    return;
                }

                _error = value;
                OnPropertyChanged();
            }
        }

        private bool _noCalendarsSelectedMessageVisible;
        public bool NoCalendarsSelectedMessageVisible
        {
            get
            {
                return _noCalendarsSelectedMessageVisible;
            }
            set
            {
                if (_noCalendarsSelectedMessageVisible == value)
                {
                    return;
                }

                _noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged();
            }
        }

        private string _connectionErrorHelpTopic;
        public string ConnectionErrorHelpTopic
        {
            get
            {
                return _connectionErrorHelpTopic;
            }
            set
            {
                if (_connectionErrorHelpTopic == value)
                {
                    return;
                }

                _connectionErrorHelpTopic = value;
                OnPropertyChanged();
            }
        }

        private bool _calendarListVisible;
        public bool CalendarListVisible
        {
            get
            {
                return _calendarListVisible;
            }
            set
            {
                if (_calendarListVisible == value)
                {
                    return;
                }

                _calendarListVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Replaced as a whole by `RefreshCalendars`; `SetCanMoveToNextPage` reads each item's
        /// `IsChecked` to build the saved selection.
        /// </summary>
        private Office365CalendarViewModelItem[] _calendarList;
        public Office365CalendarViewModelItem[] CalendarList
        {
            get
            {
                return _calendarList;
            }
            set
            {
                if (_calendarList == value)
                {
                    return;
                }

                _calendarList = value;
                OnPropertyChanged();
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService)
        {
            _timelineFactory = timelineFactory;
            _credentials = credentials;
            _authentication = authentication;
            _office365CalenderService = office365CalenderService;
            // `Name` and `Title` both start with the default translated page title; `OnViewLoaded`
            // replaces `Title` with the edited timeline's name when it has one.
            Name = Translation.Current[TranslationNames.WizardPageTitleExchangeTimeline];
            Title = Translation.Current[TranslationNames.WizardPageTitleExchangeTimeline];
            UpdateInterval = "120";

            HelpTopic = WebTopics.HelpAddExchangeTimeline;          

            IsAuthSuccess = false;
            // Enabled for new timelines; `OnViewLoaded` disables it for edits, and the test's
            // catch block enables it again after a failure.
            TestConnectionCommand = new DelegateCommand(TestConnectionAsync) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[TranslationNames.WizardPageTitleExchangeTimeline] : State.EditedTimeline.DisplayName;
                // Converts the stored `TimeSpan` to seconds with invariant formatting, e.g. a
                // two-minute interval becomes "120".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                // The cast throws `InvalidCastException` if the edited timeline is not an
                // `ExchangeCalendarTimeline`.
                var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // Global credentials are overwritten from the timeline only when it has a stored
                // access token.
                if(editedTimeline.AccessToken != null)
                {
                    _credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
                }
                // Makes this automatic test pass false as the first argument of
                // `RefreshTokenSilentlyAsync`; tests started from the command pass true, because
                // the finally block resets the flag.
                _isFirst = true;
                // Because this is an async void call, it returns at the first await, so the
                // command is disabled while the test is still running.
                TestConnectionAsync();
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// Async void, so callers cannot await it and every exception has to be handled here. After
        /// the first `ConfigureAwait(false)`, the rest may run off the UI thread.
        /// </summary>
        private async void TestConnectionAsync()
        {
            try
            {
                Error = null;
                ConnectionStatusVisible = false;
                NoCalendarsSelectedMessageVisible = false;
                ShowCancelButton = true;
                IsRefreshing = true;
                _cancellationTokenSource = new CancellationTokenSource();
                // The cancellation token lets `OnCancel` stop the token refresh. Calendars are
                // fetched only if this call completes without throwing.
                await _authentication.RefreshTokenSilentlyAsync(!_isFirst, _cancellationTokenSource.Token).ConfigureAwait(false);
                await RefreshCalendars().ConfigureAwait(false);
                IsAuthSuccess = true;
                
            }
            catch (Exception ex)
            {
                Error = ex;
                // Marshalled to the UI thread, because after `ConfigureAwait(false)` this catch
                // block may run on a pool thread.
                Application.Current.Dispatcher.Invoke<bool>(() => TestConnectionCommand.CanExecute = true);
                ConnectionStatusVisible = true;
                ApplicationLog.WriteError(ex);
                CalendarListVisible = false;
                IsAuthSuccess = false;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared without disposing; once this runs, `OnCancel` no longer cancels or
                // closes the wizard.
                _cancellationTokenSource = null;
                _isFirst = false;
            }
        }

        private bool _isFirst;

        private async Task RefreshCalendars()
        {
            // Loads the full calendar list first, then checks items whose ids appear in the edited
            // timeline's saved selection. Saved ids absent from the new list are dropped on the
            // next save, since the selection is rebuilt from checked items.
            CalendarList = await _office365CalenderService.GetCalendarViewModelItems().ConfigureAwait(true);
            var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            if (editedTimeline != null && editedTimeline.SelectedCalendars != null)
            {
                CalendarList.Each(x =>
                {
                    if (editedTimeline.SelectedCalendars.Contains(x.Id))
                    {
                        x.IsChecked = true;
                    }

                });
            }
            // Made visible only once the list has loaded; a failed test hides it again.
            CalendarListVisible = true;
        }

        /// <inheritdoc/>
        public override Task<bool> CanMoveToNextPage()
        {
            // Wraps a dispatcher call in a task so the check runs on the UI thread. It can show a
            // message box and change bound properties there, while the wizard still receives a
            // `Task<bool>`.
            return Task.Run<bool>(() => Application.Current.Dispatcher.Invoke<bool>(CheckCanMoveToNextPage));
        }

        private bool CheckCanMoveToNextPage()
        {
            // For example, "" or "abc" becomes "120", while "45" is kept. This ensures the
            // `int.Parse` in `SetCanMoveToNextPage` receives a parseable value.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = "120";
            }
            if (SetCanMoveToNextPage())
            {
                return true;
            }
            // Shows the connection status for failures other than an empty selection, such as an
            // exception while saving.
            ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
            return false;
        }

        /// <summary>
        /// An existing timeline keeps its color; a new one gets RGB (0, 120, 212).
        /// </summary>
        private int GetTimelineColor()
        {
            if(State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }
            return ColorHelper.RgbValuesToColor(0, 120, 212);
        }

        private bool SetCanMoveToNextPage()
        {
            try
            {

                ExchangeCalendarTimeline editedTimeline;

                if (State.EditedTimeline == null)
                {
                    // The factory receives the timeline type name for both arguments; the source
                    // type name is set separately below.
                    editedTimeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                    editedTimeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                {
                    editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }
                editedTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[TranslationNames.WizardPageTitleExchangeTimeline] : Title;
                // `int.Parse` runs on a value that its only caller, `CheckCanMoveToNextPage`, has
                // already normalised to an integer string.
                editedTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 120 : int.Parse(UpdateInterval));
                editedTimeline.Color = GetTimelineColor();
                // Removes these two keys from the property bag before the typed token cache
                // properties below are assigned from the current credentials.
                if (editedTimeline.Properties.Count > 0)
                {
                    editedTimeline.Properties.TryRemove("Office365CalendarProperties.SerializedTokenCacheFormat", out _);
                    editedTimeline.Properties.TryRemove("Office365CalendarProperties.SerializedTokenCache", out _);
                }
                editedTimeline.AccessToken = _credentials.AccessToken;
                editedTimeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
                editedTimeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
                if (_credentials.SerializedTokenCache != null)
                {
                    // Each element of the cached token data is cast to `int` and stored as an
                    // `int` array.
                    editedTimeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(x => (int)x).ToArray();
                }
                editedTimeline.SourceAddress = string.Empty;

                // If no test has succeeded, `CalendarList` is null; this line then throws, and the
                // catch block reports the error and returns false.
                var selectedItems = CalendarList.Where(x => x.IsChecked).ToArray();
                if(!selectedItems.Any())
                {
                    // The modal message box appears before the flag is set, and the timeline is
                    // neither added nor updated.
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[TranslationNames.ErrorAddExchangeCalendar], Translation.Current[TranslationNames.ErrorTitle], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }
                NoCalendarsSelectedMessageVisible = false;
                editedTimeline.SelectedCalendars = selectedItems.Select(x => x.Id).ToArray(); 

                // When editing, the fields above were already written onto the state's own
                // timeline object, even on the earlier no-selection return.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(editedTimeline);
                }
                else
                {
                    State.UpdateTimeline(editedTimeline);
                }
            }
            catch (Exception ex)
            {
                // Any failure while saving marks authentication as failed and exposes the
                // exception through `Error`.
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }
            return true;
        }

        /// <inheritdoc/>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // This is the final page, so there is no next page.
            return null;
        }

        /// <inheritdoc/>
        public override bool IsLastPage => true;

        /// <summary>
        /// Cancels the running test and closes the wizard with Cancel. When no test is running,
        /// this override does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}

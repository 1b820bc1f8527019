/*
 * Runs a one-page wizard step that authorizes Google Calendar access, lists the account's
 * calendars and saves the checked ones onto a new or existing calendar timeline. For a new
 * timeline, the authorize command gets a credential under a per-instance GUID key and then loads
 * the calendar list with that same key. For an existing timeline, the list loads when the view
 * loads, using the timeline's stored key, and its saved calendars are pre-checked. When the wizard
 * advances, the input is applied on the UI dispatcher and the timeline is added to or updated in
 * the shared wizard state.
 */
using System;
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
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly GoogleCalendarService _googleCalendarService;
		/// <summary>
		/// Created once per view model. It keys the credential request and the first calendar
		/// listing, and it becomes the new timeline's TimelineKey, so later edits list calendars
		/// under the same key.
		/// </summary>
		private readonly string _authorizationCacheKey = Guid.NewGuid().ToString();

		private DelegateCommand _authorizeCommand;
		private string _title;
		private bool _connectionStatusVisible;
		private Exception _error;
		private GoogleCalendarListItem[] _calendarList;
		private bool _calendarListVisible;
		private string _connectionErrorHelpTopic;
		private UserCredential _userCredential;
		private CancellationTokenSource _cancellationTokenSource;
		
		public DelegateCommand AuthorizeCommand
		{
			get
			{
				return _authorizeCommand;
			}
			private set
			{
				_authorizeCommand = value;
			}
		}

		public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				if (_title == value)
					return;
				_title = value;
				OnPropertyChanged("Title");
			}
		}

		public bool ConnectionStatusVisible
		{
			get
			{
				return _connectionStatusVisible;
			}
			set
			{
				if (_connectionStatusVisible == value)
					return;
				_connectionStatusVisible = value;
				OnPropertyChanged("ConnectionStatusVisible");
				// Also notifies ConnectionStatusMessageProgressVisible so its bindings re-read
				// after this change.
				OnPropertyChanged("ConnectionStatusMessageProgressVisible");
			}
		}

		public Exception Error
		{
			get
			{
				return _error;
			}
			set
			{
				if (_error == value)
					return;
				_error = value;
				OnPropertyChanged("Error");
				// Any change, including a change to null, calls ShowError. TryAuthorize clears the
				// error through the field to avoid that call.
				ViewHelper.ShowError(WindowHost, _error);
			}
		}

		public GoogleCalendarListItem[] CalendarList
		{
			get
			{
				return _calendarList;
			}
			set
			{
				if (_calendarList == value)
					return;
				_calendarList = value;
				OnPropertyChanged("CalendarList");
			}
		}

		public bool CalendarListVisible
		{
			get
			{
				return _calendarListVisible;
			}
			set
			{
				if (_calendarListVisible == value)
					return;
				_calendarListVisible = value;
				OnPropertyChanged("CalendarListVisible");
			}
		}

		public string ConnectionErrorHelpTopic
		{
			get
			{
				return _connectionErrorHelpTopic;
			}
			set
			{
				if (_connectionErrorHelpTopic == value)
					return;
				_connectionErrorHelpTopic = value;
				OnPropertyChanged("ConnectionErrorHelpTopic");
			}
		}

		public bool ConnectionSuccessful
		{
			get
			{
				// Requires an edited timeline or a credential. With either one present, success
				// simply means no error is set.
				if (State.EditedTimeline == null && _userCredential == null)
					return false;
				return Error == null;
			}
		}

		public AddGoogleCalendarTimelineViewModel(
			ITimelineFactory timelineFactory,
			GoogleCalendarService googleCalendarService)
		{
			_timelineFactory = timelineFactory;
			_googleCalendarService = googleCalendarService;
			Name = Translation.Current["WizardRemoteGoogleCalendarTimelineName"];
			Title = Translation.Current["WizardRemoteGoogleCalendarTimelineName"];
			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand(TryAuthorize);
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			bool isNewTimeline = State.EditedTimeline == null;
			if (!isNewTimeline)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["WizardRemoteGoogleCalendarTimelineName"] : State.EditedTimeline.DisplayName;
				try
				{
					await TryLoadCalendars();
				}
				catch (Exception ex)
				{
					Error = ex;
				}
			}
			// Only new timelines can authorize, because an edited timeline reuses its stored key.
			AuthorizeCommand.CanExecute = isNewTimeline;
		}
		
		private async void TryAuthorize()
		{
			try
			{
				try
				{
					// Cleared through the field so the setter's ShowError call is skipped, while
					// bindings are still notified.
					_error = null;
					OnPropertyChanged("Error");
					IsRefreshing = true;
					// Held in a field so OnCancel can abort the pending credential request.
					_cancellationTokenSource = new CancellationTokenSource();
					ShowCancelButton = true;
					await GetCredential(_cancellationTokenSource.Token);
				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception ex)
				{
					// Nulling the credential makes ConnectionSuccessful false and skips the
					// calendar load below.
					_userCredential = null;
					Error = ex;
				}
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				// Nulled here so a later OnCancel returns early instead of cancelling a finished
				// request.
				_cancellationTokenSource = null;
			}
			try
			{
				if (_userCredential != null)
					await TryLoadCalendars();
			}
			catch (Exception ex)
			{
				Error = ex;
			}
			// ConnectionSuccessful has no setter, so its change is raised explicitly after each
			// attempt.
			OnPropertyChanged("ConnectionSuccessful");
			ConnectionStatusVisible = true;
		}

		private async Task<bool> GetCredential(CancellationToken cancellationToken)
		{
			_userCredential = await _googleCalendarService.GetCredentialsAsync(_authorizationCacheKey, cancellationToken);
			return _userCredential != null;
		}

		private async Task TryLoadCalendars()
		{
			// Null for a new timeline, which selects the branch that lists calendars under
			// _authorizationCacheKey.
			var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
			if (editedTimeline == null)
			{
				CalendarList = await _googleCalendarService.GetCalendarList(_authorizationCacheKey);
			}
			else
			{
				CalendarList = await _googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);
				// Pre-checks the list items whose Id is among the timeline's saved calendars.
				if (editedTimeline.CalendarsToShow != null)
					CalendarList.Each(v =>
					{
						if (editedTimeline.CalendarsToShow.Contains(v.Id))
							v.IsChecked = true;
					});
			}
			CalendarListVisible = true;
		}
		
		public override async Task<bool> CanMoveToNextPage()
		{
			// The pool-thread task blocks on Dispatcher.Invoke, so TryProcessUserInput runs on the
			// UI thread.
			return await Task.Factory.StartNew(ProcessUserInputOnDispatcher);
		}

		private bool ProcessUserInputOnDispatcher()
		{
			return Application.Current.Dispatcher.Invoke<bool>(() => TryProcessUserInput());
		}
		
		private bool TryProcessUserInput()
		{
			// Hidden first, so the status reappears only when no calendar is selected.
			ConnectionStatusVisible = false;
			GoogleCalendarTimeline timeline;
			if (State.EditedTimeline == null)
			{
				if (_userCredential == null)
					return false;
				timeline = (GoogleCalendarTimeline) _timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.TimelineTypeName);
				timeline.SourceAddress = string.Empty;
				timeline.TimelineKey = _authorizationCacheKey;
				timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
			}
			else
			{
				timeline = (GoogleCalendarTimeline) State.EditedTimeline;
			}
			timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["WizardRemoteGoogleCalendarTimelineName"];
			// Fixed at 15 minutes, which also overwrites the interval of an edited timeline.
			timeline.UpdateInterval = TimeSpan.FromMinutes(15.0);
			// A null list counts as empty, so with nothing loaded the no-selection error below is
			// raised.
			var list = (CalendarList ?? new GoogleCalendarListItem[0]).Where(v => v.IsChecked).ToArray();
			if (!list.Any())
			{
				Error = new ArgumentException("ErrorSelectCalendarFromTheListOfAvailableCalendars");
				ConnectionStatusVisible = true;
				return false;
			}
			// Only calendar Ids are stored. For example, checking two of five items saves exactly
			// those two Ids.
			timeline.CalendarsToShow = list.Select(v => v.Id).ToArray();
			if (State.EditedTimeline == null)
				State.AddTimeline(timeline);
			else
				State.UpdateTimeline(timeline);
			return true;
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			// Returns no next page, because this step is the last one.
			return null;
		}

		public override bool IsLastPage => true;

		protected override void OnCancel()
		{
			// Acts only while authorization is in flight; otherwise this override does nothing.
			if (_cancellationTokenSource == null)
				return;
			_cancellationTokenSource.Cancel();
			_cancellationTokenSource.Dispose();
			OnCloseRequested(MessageButtons.Cancel);
		}
	}
}

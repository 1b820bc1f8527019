// Stand-in for the host: the client's services that plug-ins call (translations, help topics,
// saving timelines, password protection, colours for views) and the wizard base that their
// add-timeline pages derive from. Where a view would be shown, the stand-in writes to the log.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The stand-in has no translations: a key stands for itself.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;
    }

    public static class TranslationNames
    {
        public const string WizardPageTitleExchangeTimeline = "WizardPageTitleExchangeTimeline";
        public const string ErrorAddExchangeCalendar = "ErrorAddExchangeCalendar";
        public const string ErrorTitle = "ErrorTitle";
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's protection of stored passwords.</summary>
    public interface IPE
    {
        string Decrypt(string protectedText);
    }

    /// <summary>The stand-in keeps passwords base64-encoded, not encrypted.</summary>
    public class PasswordProtection : IPE
    {
        public string Decrypt(string protectedText) => Encoding.UTF8.GetString(Convert.FromBase64String(protectedText));
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines: the stand-in keeps them in memory and stamps each save.</summary>
    public class TimelinesMessageClient
    {
        long _lastTimestamp;

        public Dictionary<string, Timeline> SavedTimelines { get; } = new Dictionary<string, Timeline>();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (SavedTimelines)
            {
                timeline.Timestamp = ++_lastTimestamp;
                SavedTimelines[timeline.TimelineKey] = timeline;
            }
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        readonly Action _execute;
        bool _canExecute = true;

        public DelegateCommand(Action execute) => _execute = execute;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CanExecuteChanged;

        bool ICommand.CanExecute(object parameter) => _canExecute;

        public void Execute(object parameter) => _execute();
    }
}

namespace Finkit.ManicTime.Client.Views
{
    using Finkit.ManicTime.Client.Main.Views;

    public static class ViewHelper
    {
        public static void ShowMessage(object owner, string message, string title, MessageButtons buttons) =>
            ApplicationLog.WriteInfo("{0}: {1}", title, message);

        public static void ShowError(object owner, Exception error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    /// <summary>The base of the host's views.</summary>
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    /// <summary>What the add/edit timeline wizard works on: the timeline edited, or the ones it adds.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }

        public List<Timeline> AddedTimelines { get; } = new List<Timeline>();

        public List<Timeline> UpdatedTimelines { get; } = new List<Timeline>();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>A page of a wizard.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        string _name;
        string _helpTopic;
        bool _showCancelButton;
        bool _isRefreshing;

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<MessageButtons> CloseRequested;

        public TState State { get; set; }

        public object WindowHost { get; set; }

        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        public string HelpTopic
        {
            get => _helpTopic;
            set => SetField(ref _helpTopic, value);
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set => SetField(ref _showCancelButton, value);
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => SetField(ref _isRefreshing, value);
        }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        public void Cancel() => OnCancel();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}

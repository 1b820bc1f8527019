/*
 * Reads a user's Google calendars through the Calendar API with read-only access. Every public
 * call first gets an OAuth credential for the given timeline key, which the broker keeps in a file
 * store so later calls reuse the sign-in. It then wraps that credential in a new CalendarService.
 * Calendar listings become unchecked selection items with WPF brushes. Event fetches load the
 * shared colour palette once before querying, since events are passed CalendarColors.
 */
using System.Windows.Media;
using ManicTime.GoogleCalendar;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
    /// <summary>
    /// The second argument is true, so keyPath is used as a full folder path; stored tokens are
    /// keyed by the timeline key passed as the user id.
    /// </summary>
    private readonly FileDataStore _googleApiCredentialStore;

    private readonly string _clientSecret;
    private readonly string _clientId;

    /// <summary>
    /// Null until the first GetCalendarEvents call loads it; after that it is reused for every
    /// later call and every timeline key, since nothing resets it.
    /// </summary>
    public IDictionary<string, ColorDefinition>? CalendarColors { get; set; }

    public GoogleCalendarService(string keyPath)
    {
        _clientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        _clientId = "YOUR_GOOGLE_CLIENT_ID";
        _googleApiCredentialStore = new FileDataStore(keyPath, true);
    }

    public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
        ClientSecrets googleCredentials;

        try
        {
            googleCredentials = new ClientSecrets
            {
                ClientId = _clientId,
                ClientSecret = _clientSecret,
            };

            // The timeline key is the user id, so each timeline keeps its own stored token; the
            // first call for a key may open a browser sign-in.
            return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                googleCredentials, [CalendarService.Scope.CalendarReadonly], timelineKey, cancellationToken,
                _googleApiCredentialStore).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // An ArgumentException from authorization is rethrown as a plain Exception with setup
            // instructions, and the original exception is not attached as inner exception.
            throw new Exception(
                "You have to supply google client id and client secret. " +
                "Previously this was part of a code, but this was a critical security flaw and we decided to make it more secure. " +
                "Please follow Google Calendar Readme.txt for detailed procedure, " +
                "or contact support@company.example, and you will be assisted."
            );
        }
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        using var service = await GetServiceAsync(timelineKey).ConfigureAwait(false);

        var result = await service.GetCalendarListAsync();

        return result.Items.Select(TranslateCalendarListEntry).ToArray();
    }

    public async Task<CalendarEventGroup[]> GetCalendarEvents(
        string timelineKey,
        DateTime from,
        DateTime to,
        string[] calendarIds)
    {
        if (CalendarColors == null)
        {
            await LoadColors(timelineKey);
        }

        using var service = await GetServiceAsync(timelineKey).ConfigureAwait(false);
        return await service.GetCalendarEventsAsync(from, to, calendarIds, CalendarColors).ConfigureAwait(false);
    }
    
    private async Task LoadColors(string timelineKey)
    {
        using var service = await GetServiceAsync(timelineKey).ConfigureAwait(false);
        CalendarColors = await service.GetColorsAsync();
    }
    
    private async Task<CalendarService> GetServiceAsync(string key)
    {
        // Passing CancellationToken.None means a sign-in started from here cannot be cancelled by
        // callers.
        var credentials = await GetCredentialsAsync(key, CancellationToken.None);

        return new(new BaseClientService.Initializer
        {
            HttpClientInitializer = credentials,
            ApplicationName = "YOUR_APPLICATION_NAME",
            // The API's address: the environment variable GOOGLE_CALENDAR_API_URL, by default Google's own.
            BaseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API_URL")
        });
    }

    private GoogleCalendarListItem TranslateCalendarListEntry(CalendarListEntry entry)
    {
        return new()
        {
            IsChecked = false,
            Summary = entry.Summary,
            Id = entry.Id,
            Description = entry.Description,
            BackgroundColor = new SolidColorBrush(ConvertColor(ColorHelper.ToArgb(entry.BackgroundColor))),
        };

        // ColorHelper gives a packed ARGB int, and System.Drawing splits it into the channels that
        // the WPF Color needs.
        Color ConvertColor(int argb)
        {
            var drawingColor = System.Drawing.Color.FromArgb(argb);
            return Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
        }
    }
}

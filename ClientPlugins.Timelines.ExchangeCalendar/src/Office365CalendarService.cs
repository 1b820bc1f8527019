/*
 * Reads Office 365 calendars, their items and the calendar time zone setting through
 * DataAccessApi, using the access token held in the shared credentials. Each public method first
 * calls EnsureFreshTokenAsync, which re-authenticates or refreshes silently when the token is
 * about to expire. Only then does it pass _credentials.AccessToken to the data call. When a
 * timeline is supplied and a refresh happened, the new token, expiry and token cache are copied
 * onto that timeline and saved through the messaging client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using ClientPlugins.Timelines.ExchangeCalendar;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication                _authentication;
    private readonly Office365Credentials                   _credentials;
    private readonly TimelinesMessageClient                 _timelinesMessageClient;
    private readonly DataAccessApi                          _dataAccessApi;
    public Office365CalendarService(Office365Credentials      globCredentials,
                                    Office365Authentication   authentication,
                                    TimelinesMessageClient    timelinesMessageClient,
                                    DataAccessApi             dataAccessApi)
    {
        _credentials              = globCredentials;
        _authentication           = authentication;
        _timelinesMessageClient   = timelinesMessageClient;
        _dataAccessApi            = dataAccessApi;
    }
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
        DateTime             from,
        DateTime             to,
        ExchangeCalendarTimeline? timeline   = null)
    {
        await EnsureFreshTokenAsync(timeline).ConfigureAwait(false);
        Office365CalendarData[] calendarData = await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);
        string[] selectedCalendars   = timeline?.SelectedCalendars;

        List<Office365CalendarData> result;
        // A non-empty selection keeps only calendars whose Id is listed, so ids missing from the
        // fetched calendars are dropped without error. With no timeline or an empty selection,
        // only calendars flagged IsDefault are returned.
        if (!selectedCalendars.IsNullOrEmpty())
        {
            result                      = calendarData.Where(c => selectedCalendars.Contains(c.Id)).ToList();
        }
        else
        {
            result                      = calendarData.Where(a => a.IsDefault).ToList();
        }

        // Each calendar's items are collected into an array before that calendar is yielded, so a
        // consumer receives complete calendars one at a time, in the order GetCalendars returned
        // them.
        foreach (Office365CalendarData a in result)
        {
            yield return new CalendarWithItems(
                a,
                await EnumerateCalendarItems(a.Id, from, to).ToArrayAsync());
        }

        // Runs lazily per calendar and reads _credentials.AccessToken at enumeration time, after
        // the token check at the start of the outer method.
        async IAsyncEnumerable<CalendarItem> EnumerateCalendarItems(string calendarId, DateTime startTime, DateTime endTime)
        {
            await foreach (CalendarItem item in _dataAccessApi
                               .GetCalendarItemsForCalendar(_credentials.AccessToken, calendarId, startTime, endTime)
                               .ConfigureAwait(false))
            {
                yield return item;
            }
        }
    }
    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline   = null)
    {
        await EnsureFreshTokenAsync(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Calls GetCalendars without a timeline, so any refreshed credentials are not saved to a
    /// timeline here. Items start unchecked, and an empty calendar colour falls back to the default
    /// calendar colour.
    /// </summary>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        return (await GetCalendars().ConfigureAwait(false))
            .Select(a => new Office365CalendarViewModelItem
            {
                Id                 = a.Id,
                Name               = a.Name,
                IsChecked          = false,
                CalendarColor      = ClientColorHelper.FromArgb(a.Color.IsNullOrEmpty()
                                ? Office365DefaultCalendarColor.Get()
                                : ColorHelper.ToArgb(a.Color))
            }).ToArray();
    }
    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline   = null)
    {
        await EnsureFreshTokenAsync(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken).ConfigureAwait(false);
    }
    private async Task EnsureFreshTokenAsync(ExchangeCalendarTimeline? timeline,
        CancellationToken          cancellationToken = new CancellationToken())
    {
        // A token counts as stale if it expires within one minute. For example, valid until
        // 10:00:30 with now 09:59:45 gives 10:00:45, which is later, so a refresh happens.
        TimeSpan margin = TimeSpan.FromMinutes(1);
        if (_credentials.ValidUntilUtc < DateTime.UtcNow.Add(margin))
        {
            // With no serialized token cache there is nothing to refresh from, so full
            // authentication runs; otherwise a silent refresh is attempted.
            if (_credentials.SerializedTokenCache == null)
            {
                await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }
            if (timeline != null)
            {
                SaveCredentialsToTimeline(timeline);
            }
        }
    }
    private void SaveCredentialsToTimeline(ExchangeCalendarTimeline? timeline)
    {
        timeline.AccessToken                 = _credentials.AccessToken;
        timeline.ValidUntilUtc               = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
        // Each byte of the token cache is widened to an int, one array element per byte.
        timeline.SerializedTokenCache        = _credentials.SerializedTokenCache.Select(b => (int)b).ToArray();
        timeline.SerializedTokenCacheFormat  = _credentials.SerializedTokenCacheFormat;
        // Waits for the save, then copies the stored timestamp back so the in-memory timeline
        // matches the saved one.
        Timeline savedTimeline               = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
        timeline.Timestamp                   = savedTimeline.Timestamp;
    }
}

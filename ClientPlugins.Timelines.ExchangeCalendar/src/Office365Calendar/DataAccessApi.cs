using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Reads calendars through Microsoft Graph's REST API with the account's bearer token.
/// The base address is the environment variable OFFICE365_GRAPH_URL, by default Graph's own.
/// </summary>
public class DataAccessApi
{
    private const string DefaultBaseAddress = "https://graph.microsoft.com/v1.0/";
    private static readonly HttpClient HttpClient = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Uri _baseAddress;

    public DataAccessApi()
    {
        var baseAddress = Environment.GetEnvironmentVariable("OFFICE365_GRAPH_URL");
        _baseAddress = new Uri(string.IsNullOrEmpty(baseAddress) ? DefaultBaseAddress : baseAddress.TrimEnd('/') + "/");
    }

    public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
    {
        var calendars = new List<Office365CalendarData>();
        await foreach (var calendar in GetAllPages<Office365CalendarData>(accessToken, "me/calendars").ConfigureAwait(false))
        {
            calendar.Color = string.IsNullOrEmpty(calendar.Color) ? null : calendar.Color;
            calendars.Add(calendar);
        }
        return calendars.ToArray();
    }

    /// <summary>
    /// The calendar's events, recurrences expanded, that overlap the range; every page of them.
    /// </summary>
    public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime startTime, DateTime endTime)
    {
        return GetAllPages<CalendarItem>(accessToken,
            $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={FormatUtc(startTime)}&endDateTime={FormatUtc(endTime)}");
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
    {
        return Get<Office365TimeZone>(accessToken, new Uri(_baseAddress, "me/mailboxSettings"));
    }

    private static string FormatUtc(DateTime time)
    {
        return Uri.EscapeDataString(time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }

    private async IAsyncEnumerable<T> GetAllPages<T>(string accessToken, string path)
    {
        Uri? next = new Uri(_baseAddress, path);
        while (next != null)
        {
            var page = await Get<Page<T>>(accessToken, next).ConfigureAwait(false);
            foreach (var item in page.Value ?? Array.Empty<T>())
            {
                yield return item;
            }
            next = page.NextLink == null ? null : new Uri(page.NextLink);
        }
    }

    private static async Task<T> Get<T>(string accessToken, Uri address)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false))!;
    }

    private class Page<T>
    {
        public T[]? Value { get; set; }

        [JsonPropertyName("@odata.nextLink")]
        public string? NextLink { get; set; }
    }
}

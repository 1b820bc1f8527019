// Stand-in for the calendar services that the calendar plug-ins call, which can't be reached here:
// Microsoft Graph's calendar API (under /graph/v1.0/), Exchange Web Services' FindItem (at
// /ews/Exchange.asmx) and Google Calendar API v3 (under /google/calendar/v3/). One small HTTP server
// on 127.0.0.1 serves them from a CalendarData file: it filters by calendar and time range, pages,
// and checks the bearer token, or the user and password.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace CalendarServer;

public sealed class Server : IDisposable
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    readonly CalendarData data;
    readonly HttpListener listener = new();

    public Server(CalendarData data, int port)
    {
        this.data = data;
        BaseAddress = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(BaseAddress);
        listener.Start();
        _ = Task.Run(Serve);
    }

    public string BaseAddress { get; }

    public string GraphAddress => BaseAddress + "graph/v1.0/";

    public string EwsAddress => BaseAddress + "ews/Exchange.asmx";

    public string GoogleAddress => BaseAddress + "google/calendar/v3/";

    public void Dispose() => listener.Close();

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var (status, contentType, body) = Route(context.Request);
            response.StatusCode = status;
            response.ContentType = contentType;
            var bytes = Encoding.UTF8.GetBytes(body);
            response.OutputStream.Write(bytes);
        }
        catch (Exception ex)
        {
            response.StatusCode = 400;
            response.OutputStream.Write(Encoding.UTF8.GetBytes(Json(new { error = new { message = ex.Message } })));
        }
        finally
        {
            response.Close();
        }
    }

    (int, string, string) Route(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        var query = request.QueryString;
        if (path == "/ews/Exchange.asmx" && request.HttpMethod == "POST")
            return FindItem(request);

        if (!HasValidToken(request))
            return (401, "application/json", Json(new { error = new { code = "InvalidAuthenticationToken", message = "The access token is not valid." } }));

        var parts = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (path.StartsWith("/graph/v1.0/me/"))
        {
            if (parts is [_, _, _, "calendars"])
                return Ok(GraphPage(request, data.Calendars.Select(c => (object)new { id = c.Id, name = c.Name, hexColor = c.HexColor ?? "", isDefaultCalendar = c.IsDefault })));
            if (parts is [_, _, _, "calendars", var calendarId, "calendarView"])
                return Ok(GraphPage(request, Events(calendarId, Time(query["startDateTime"]), Time(query["endDateTime"])).Select(GraphEvent)));
            if (parts is [_, _, _, "mailboxSettings"])
                return Ok(Json(new { timeZone = data.TimeZone }));
        }
        if (path.StartsWith("/google/calendar/v3/"))
        {
            if (parts is [_, _, _, "users", "me", "calendarList"])
                return Ok(GooglePage(request, data.Calendars.Select(c => (object)new { id = c.Id, summary = c.Name, description = c.Description, backgroundColor = c.HexColor, colorId = c.ColorId })));
            if (parts is [_, _, _, "calendars", var calendarId, "events"])
                return Ok(GooglePage(request, Events(calendarId, Time(query["timeMin"]), Time(query["timeMax"])).Select(GoogleEvent)));
            if (parts is [_, _, _, "colors"])
                return Ok(Json(new
                {
                    calendar = data.GoogleColors.ToDictionary(c => c.Key, c => new { background = c.Value, foreground = "#000000" }),
                    @event = new Dictionary<string, object>()
                }));
        }
        return (404, "application/json", Json(new { error = new { message = "Not found: " + path } }));
    }

    static (int, string, string) Ok(string json) => (200, "application/json", json);

    bool HasValidToken(HttpListenerRequest request)
    {
        var authorization = request.Headers["Authorization"] ?? "";
        return authorization.StartsWith("Bearer ") && data.Tokens.Contains(authorization.Substring("Bearer ".Length));
    }

    static DateTimeOffset Time(string? text) =>
        DateTimeOffset.Parse(text ?? throw new ArgumentException("a time range is needed"), CultureInfo.InvariantCulture);

    IEnumerable<CalendarEvent> Events(string calendarId, DateTimeOffset from, DateTimeOffset to)
    {
        var calendar = data.Calendars.FirstOrDefault(c => c.Id == calendarId) ?? throw new ArgumentException("No calendar " + calendarId);
        var timeZone = data.GetTimeZone();
        return calendar.Events.Where(e => e.Overlaps(from, to, timeZone)).OrderBy(e => e.StartInstant(timeZone));
    }

    object GraphEvent(CalendarEvent e)
    {
        var timeZone = data.GetTimeZone();
        // all-day events keep their dates at midnight; other times are given in UTC
        string Format(DateTimeOffset time) => (e.IsAllDay ? time.DateTime : time.UtcDateTime).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);
        return new
        {
            id = e.Id,
            subject = e.Subject,
            location = new { displayName = e.Location ?? "" },
            categories = e.Categories,
            isAllDay = e.IsAllDay,
            start = new { dateTime = Format(e.StartInstant(timeZone)), timeZone = e.IsAllDay ? data.TimeZone : "UTC" },
            end = new { dateTime = Format(e.EndInstant(timeZone)), timeZone = e.IsAllDay ? data.TimeZone : "UTC" }
        };
    }

    object GoogleEvent(CalendarEvent e)
    {
        object Time(string time) => e.IsAllDay ? new { date = time } : new { dateTime = time };
        return new { id = e.Id, summary = e.Subject, location = e.Location, description = e.Description, start = Time(e.Start), end = Time(e.End) };
    }

    string GraphPage(HttpListenerRequest request, IEnumerable<object> items)
    {
        var (page, next) = Slice(items, request.QueryString["$skip"]);
        var body = new Dictionary<string, object> { ["value"] = page };
        if (next != null)
        {
            var query = System.Web.HttpUtility.ParseQueryString(request.Url!.Query);
            query["$skip"] = next;
            body["@odata.nextLink"] = $"{BaseAddress.TrimEnd('/')}{request.Url.AbsolutePath}?{query}";
        }
        return Json(body);
    }

    string GooglePage(HttpListenerRequest request, IEnumerable<object> items)
    {
        var (page, next) = Slice(items, request.QueryString["pageToken"]);
        var body = new Dictionary<string, object> { ["items"] = page };
        if (next != null)
            body["nextPageToken"] = next;
        return Json(body);
    }

    /// <summary>The page of items from the offset given, and the offset of the next page where there is one.</summary>
    (List<object> page, string? next) Slice(IEnumerable<object> items, string? offset)
    {
        var skip = int.TryParse(offset, out var s) ? s : 0;
        var all = items.ToList();
        var next = skip + data.PageSize < all.Count ? (skip + data.PageSize).ToString(CultureInfo.InvariantCulture) : null;
        return (all.Skip(skip).Take(data.PageSize).ToList(), next);
    }

    (int, string, string) FindItem(HttpListenerRequest request)
    {
        var credentials = Encoding.UTF8.GetString(Convert.FromBase64String((request.Headers["Authorization"] ?? "Basic ").Substring("Basic ".Length))).Split(':', 2);
        if (credentials.Length < 2 || !data.Users.Any(u => u.Email == credentials[0] && u.Password == credentials[1]))
            return (401, "text/plain", "Unauthorized");

        var envelope = XDocument.Load(request.InputStream);
        var view = envelope.Descendants(Messages + "CalendarView").Single();
        var from = XmlConvert.ToDateTimeOffset((string)view.Attribute("StartDate")!);
        var to = XmlConvert.ToDateTimeOffset((string)view.Attribute("EndDate")!);
        var calendar = data.Calendars.First(c => c.IsDefault);
        var timeZone = data.GetTimeZone();

        string Utc(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);
        var items = Events(calendar.Id, from, to).Select(e => new XElement(Types + "CalendarItem",
            new XElement(Types + "ItemId", new XAttribute("Id", e.Id)),
            new XElement(Types + "Subject", e.Subject),
            new XElement(Types + "Categories", e.Categories.Select(c => new XElement(Types + "String", c))),
            new XElement(Types + "Start", Utc(e.StartInstant(timeZone))),
            new XElement(Types + "End", Utc(e.EndInstant(timeZone))),
            new XElement(Types + "IsAllDayEvent", e.IsAllDay ? "true" : "false"),
            new XElement(Types + "Location", e.Location ?? "")));

        var response = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XElement(Soap + "Body",
                new XElement(Messages + "FindItemResponse",
                    new XElement(Messages + "ResponseMessages",
                        new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                            new XElement(Messages + "ResponseCode", "NoError"),
                            new XElement(Messages + "RootFolder", new XElement(Types + "Items", items)))))));
        return (200, "text/xml; charset=utf-8", response.ToString());
    }

    static string Json(object value) => JsonSerializer.Serialize(value, JsonOptions);
}

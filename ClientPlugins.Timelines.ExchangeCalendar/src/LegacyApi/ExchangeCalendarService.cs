using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

/// <summary>
/// Reads the calendar of an email-and-password account through Exchange Web Services: a FindItem
/// request over a CalendarView of the default calendar, with basic authentication. The address is the
/// environment variable EXCHANGE_EWS_URL, by default Exchange Online's.
/// </summary>
public static class ExchangeCalendarService
{
    private const string DefaultUrl = "https://outlook.office365.com/EWS/Exchange.asmx";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly HttpClient HttpClient = new();

    public static CalendarItemType[] GetCalendarItems(string user, string password, DateTime from, DateTime to)
    {
        var envelope = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XAttribute(XNamespace.Xmlns + "t", Types),
            new XAttribute(XNamespace.Xmlns + "m", Messages),
            new XElement(Soap + "Header", new XElement(Types + "RequestServerVersion", new XAttribute("Version", "Exchange2013"))),
            new XElement(Soap + "Body",
                new XElement(Messages + "FindItem", new XAttribute("Traversal", "Shallow"),
                    new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", "AllProperties")),
                    new XElement(Messages + "CalendarView",
                        new XAttribute("StartDate", XmlConvert.ToString(from, XmlDateTimeSerializationMode.Utc)),
                        new XAttribute("EndDate", XmlConvert.ToString(to, XmlDateTimeSerializationMode.Utc))),
                    new XElement(Messages + "ParentFolderIds", new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", "calendar"))))));

        var url = Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL");
        using var request = new HttpRequestMessage(HttpMethod.Post, string.IsNullOrEmpty(url) ? DefaultUrl : url)
        {
            Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
        using var response = HttpClient.Send(request);
        response.EnsureSuccessStatusCode();

        var document = XDocument.Load(response.Content.ReadAsStream());
        var message = document.Descendants(Messages + "FindItemResponseMessage").First();
        if ((string)message.Attribute("ResponseClass") != "Success")
        {
            throw new Exception("Exchange Web Services: " + (string)message.Element(Messages + "MessageText"));
        }

        return message.Descendants(Types + "CalendarItem")
            .Select(item => new CalendarItemType
            {
                ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                Subject = (string)item.Element(Types + "Subject"),
                Location = (string)item.Element(Types + "Location"),
                Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray(),
                Start = XmlConvert.ToDateTime((string)item.Element(Types + "Start"), XmlDateTimeSerializationMode.Utc),
                End = XmlConvert.ToDateTime((string)item.Element(Types + "End"), XmlDateTimeSerializationMode.Utc),
                IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false
            })
            .ToArray();
    }
}

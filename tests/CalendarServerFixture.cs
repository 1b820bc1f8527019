using System.Globalization;
using System.Net;
using System.Net.Sockets;
using CalendarServer;
using Xunit;

namespace Tests;

/// <summary>The stand-in calendar server on the example's data, which the calendar plug-ins are pointed at.</summary>
public sealed class CalendarServerFixture : IDisposable
{
    readonly Server server;

    public CalendarServerFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var data = CalendarData.Load(Path.Combine(AppContext.BaseDirectory, "calendar-data.json"));
        // the data's clock times and all-day dates are taken as this machine's, so the expectations hold in any time zone
        data.TimeZone = TimeZoneInfo.Local.Id;
        foreach (var e in data.Calendars.SelectMany(c => c.Events).Where(e => !e.IsAllDay))
            (e.Start, e.End) = (LocalClock(e.Start), LocalClock(e.End));
        server = new Server(data, port);
        Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", server.GraphAddress);
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", server.EwsAddress);
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API_URL", server.GoogleAddress);
    }

    static string LocalClock(string time)
    {
        var clock = DateTimeOffset.Parse(time, CultureInfo.InvariantCulture).DateTime;
        return new DateTimeOffset(clock, TimeZoneInfo.Local.GetUtcOffset(clock)).ToString("O");
    }

    public void Dispose() => server.Dispose();
}

[CollectionDefinition("calendar server")]
public class CalendarServerCollection : ICollectionFixture<CalendarServerFixture>
{
}

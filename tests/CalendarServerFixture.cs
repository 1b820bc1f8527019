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
        server = new Server(CalendarData.Load(Path.Combine(AppContext.BaseDirectory, "calendar-data.json")), port);
        Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", server.GraphAddress);
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", server.EwsAddress);
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API_URL", server.GoogleAddress);
    }

    public void Dispose() => server.Dispose();
}

[CollectionDefinition("calendar server")]
public class CalendarServerCollection : ICollectionFixture<CalendarServerFixture>
{
}

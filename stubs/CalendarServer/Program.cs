// Stand-in for the calendar services: serves a CalendarData file on 127.0.0.1 until it is stopped.
using CalendarServer;

if (args.Length != 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: CalendarServer <data.json> <port>");
    return 2;
}

using var server = new Server(CalendarData.Load(args[0]), port);
Console.WriteLine($"serving {args[0]} at {server.BaseAddress} (Graph {server.GraphAddress}, EWS {server.EwsAddress}, Google {server.GoogleAddress})");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;

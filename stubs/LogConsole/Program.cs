// Starts the log console stand-in: dotnet run --project stubs/LogConsole [-- port]
namespace LogConsole;

static class Program
{
    static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 4228;
        using var server = new LogConsoleServer(port);
        server.ClientHello += hello => Console.WriteLine($"client connected: {hello}");
        server.EntryReceived += entry => Console.WriteLine(entry);
        server.ClientEnded += () => Console.WriteLine("client disconnected");
        server.Start();
        Console.WriteLine($"log console stand-in listening on 127.0.0.1:{server.Port}");
        Thread.Sleep(Timeout.Infinite);
    }
}

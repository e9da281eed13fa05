/*
 * Tests SmartInspectClient against LogConsoleServer on a loopback port the system picks. Each test
 * gets its own server, whose events fill blocking collections; Next waits up to five seconds for
 * an item. The tests check the connect handshake, that packets decode back to what was sent, that
 * a failed connect is remembered, and that Dispose ends the connection.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LogConsole;
using SmartInspectClient;
using Xunit;
using Client = SmartInspectClient.SmartInspectClient;

namespace Tests;

public sealed class SmartInspectClientTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, read back through Port after Start.
    /// </summary>
    readonly LogConsoleServer _console = new(0);
    readonly BlockingCollection<string> _hellos = new();
    readonly BlockingCollection<LogConsoleEntry> _entries = new();
    readonly ManualResetEventSlim _clientEnded = new();

    // xunit runs each test on one of the thread pool's few threads (as many as there are cores);
    // ConnectTcp's continuation needs another one within its 1 s budget.
    static SmartInspectClientTests() => ThreadPool.SetMinThreads(16, 16);

    /// <summary>
    /// The handlers are attached before Start so the first client's hello cannot arrive before
    /// anyone listens.
    /// </summary>
    public SmartInspectClientTests()
    {
        _console.ClientHello += _hellos.Add;
        _console.EntryReceived += _entries.Add;
        _console.ClientEnded += _clientEnded.Set;
        _console.Start();
    }

    /// <summary>
    /// Stopping the listener ends the accept loop; per-client threads are background threads and do
    /// not hold the process open.
    /// </summary>
    public void Dispose() => _console.Dispose();

    static T Next<T>(BlockingCollection<T> received)
    {
        // A timeout fails the test with a message instead of blocking forever.
        Assert.True(received.TryTake(out var item, 5000), "the console received nothing");
        return item;
    }

    [Fact]
    public void ConnectTcp_reads_the_banner_and_sends_the_hello_line()
    {
        using var client = new Client();

        Assert.True(client.ConnectTcp("127.0.0.1", _console.Port));
        Assert.Equal(LogConsoleServer.Banner, client.ConsoleBanner);
        // The first line the client sends after the banner is a fixed hello string.
        Assert.Equal("Jordan's hacky client", Next(_hellos));
    }

    [Fact]
    public void SendPacket_entries_are_decoded_by_the_console()
    {
        using var client = new Client();
        Assert.True(client.ConnectTcp("127.0.0.1", _console.Port));
        // The timestamp makes a round trip as an OLE Automation date double, so it is checked
        // within a second around the send.
        var before = DateTime.Now;

        Assert.True(client.SendPacket(LogEntryType.Message, ViewerType.TitleViewer, "App", "Main", "Started",
            "host-a", Encoding.UTF8.GetBytes("first"), processId: 42, threadId: 7));
        // The decoder reads each length as a byte count, so "Другое" must be sent with length 12,
        // its UTF-8 bytes, not 6 characters.
        Assert.True(client.SendPacket(LogEntryType.Warning, ViewerType.DataViewer, "Другое", "Render", "Slow frame",
            "host-b", Encoding.UTF8.GetBytes("frame took 40 ms"), processId: 43, threadId: 8));

        // Both entries come over one connection and one server thread, so they arrive in send
        // order.
        var first = Next(_entries);
        Assert.Equal(
            (PacketType.LogEntryV2, LogEntryType.Message, ViewerType.TitleViewer, "App", "Main", "Started", "host-a", 42u, 7u, "first"),
            (first.PacketType, first.EntryType, first.Viewer, first.Application, first.Session, first.Title, first.Host, first.ProcessId, first.ThreadId, first.Data));
        Assert.InRange(first.Timestamp, before.AddSeconds(-1), DateTime.Now.AddSeconds(1));

        var second = Next(_entries);
        Assert.Equal(
            (LogEntryType.Warning, ViewerType.DataViewer, "Другое", "Render", "Slow frame", "host-b", 43u, 8u, "frame took 40 ms"),
            (second.EntryType, second.Viewer, second.Application, second.Session, second.Title, second.Host, second.ProcessId, second.ThreadId, second.Data));
    }

    [Fact]
    public void A_failed_connect_is_remembered_and_SendPacket_then_returns_false()
    {
        // Binding port 0 and stopping at once gives a port with no listener, so the connect fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var client = new Client();

        Assert.False(client.ConnectTcp("127.0.0.1", closedPort));
        // After a failed connect, SendPacket returns false instead of throwing.
        client.TryConnectTcpAndRememberIfFailed("127.0.0.1", closedPort);

        Assert.True(client.HasConnectAlreadyFailed);
        Assert.False(client.SendPacket(LogEntryType.Message, ViewerType.TitleViewer, "App", "Main", "t", "h", Array.Empty<byte>()));
    }

    [Fact]
    public void Dispose_closes_the_connection()
    {
        var client = new Client();
        Assert.True(client.ConnectTcp("127.0.0.1", _console.Port));
        // Waiting for the hello ensures the server is serving this client before Dispose, so the
        // end seen below is this connection's.
        Next(_hellos);

        client.Dispose();

        // The server's read hits end of stream, leaves its loop and raises ClientEnded.
        Assert.True(_clientEnded.Wait(5000), "the console did not see the client end");
    }
}

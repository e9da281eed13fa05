// Stand-in for the log console (the viewer) that SmartInspectClient connects to: not the real
// console, only what the client's own calls need. It listens on TCP, sends a banner line, reads
// the client's hello line, then decodes each packet as SmartInspectClient.SendPacket lays it out
// and answers it with 2 bytes.
using System.Net;
using System.Net.Sockets;
using System.Text;
using SmartInspectClient;

namespace LogConsole;

/// <summary>One log entry as SendPacket writes it.</summary>
public sealed record LogConsoleEntry(
    PacketType PacketType,
    LogEntryType EntryType,
    ViewerType Viewer,
    string Application,
    string Session,
    string Title,
    string Host,
    uint ProcessId,
    uint ThreadId,
    DateTime Timestamp,
    string Color,
    string Data)
{
    public override string ToString() =>
        $"{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {EntryType} [{Viewer}] {Application}/{Session} " +
        $"host={Host} pid={ProcessId} tid={ThreadId} color={Color} \"{Title}\": {Data}";
}

public sealed class LogConsoleServer : IDisposable
{
    public const string Banner = "Log console stand-in";

    // The two bytes that acknowledge each packet.
    static readonly byte[] Acknowledgement = Encoding.ASCII.GetBytes("OK");

    readonly TcpListener _listener;

    public event Action<string>? ClientHello;
    public event Action<LogConsoleEntry>? EntryReceived;
    public event Action? ClientEnded;

    public LogConsoleServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        StartThread(AcceptClients);
    }

    // Each client gets a thread of its own, so a blocked read never waits for the thread pool.
    static void StartThread(ThreadStart body) => new Thread(body) { IsBackground = true }.Start();

    void AcceptClients()
    {
        while (true)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            StartThread(() => ServeClient(client));
        }
    }

    void ServeClient(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        using (var reader = new BinaryReader(stream, Encoding.UTF8))
        {
            try
            {
                stream.Write(Encoding.UTF8.GetBytes(Banner + "\r\n"));
                ClientHello?.Invoke(ReadLine(stream));

                while (true)
                {
                    var packetType = (PacketType)reader.ReadUInt16();
                    var payload = reader.ReadBytes(reader.ReadInt32());
                    EntryReceived?.Invoke(DecodeLogEntry(packetType, payload));
                    stream.Write(Acknowledgement);
                }
            }
            catch (Exception e) when (e is EndOfStreamException or IOException) { }
        }
        ClientEnded?.Invoke();
    }

    // Reads one line byte by byte, so nothing after it is taken from the stream.
    static string ReadLine(Stream stream)
    {
        var line = new MemoryStream();
        int b;
        while ((b = stream.ReadByte()) != '\n')
        {
            if (b < 0) throw new EndOfStreamException();
            line.WriteByte((byte)b);
        }
        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
    }

    static LogConsoleEntry DecodeLogEntry(PacketType packetType, byte[] payload)
    {
        using var reader = new BinaryReader(new MemoryStream(payload), Encoding.UTF8);
        var entryType = (LogEntryType)reader.ReadInt32();
        var viewer = (ViewerType)reader.ReadInt32();
        var appLength = reader.ReadInt32();
        var sessionLength = reader.ReadInt32();
        var titleLength = reader.ReadInt32();
        var hostLength = reader.ReadInt32();
        var dataLength = reader.ReadInt32();
        var processId = reader.ReadUInt32();
        var threadId = reader.ReadUInt32();
        var timestamp = DateTime.FromOADate(reader.ReadDouble());
        var color = Convert.ToHexString(reader.ReadBytes(4));

        string Text(int length) => Encoding.UTF8.GetString(reader.ReadBytes(length));
        return new LogConsoleEntry(packetType, entryType, viewer,
            Text(appLength), Text(sessionLength), Text(titleLength), Text(hostLength),
            processId, threadId, timestamp, color, Text(dataLength));
    }

    public void Dispose() => _listener.Stop();
}

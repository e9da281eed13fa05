// Example: renders headless frames with SelriDor.MonoGame and sends every diagnostic line of the
// renderer to the log console through SmartInspectClient.
// Arguments: [host] [port] [width] [height] [R G B], by default 127.0.0.1 4228 64 48 10 20 30.
using Microsoft.Xna.Framework;
using SelriDor.MonoGame;
using SmartInspectClient;

// Missing arguments take the fallback; int.Parse throws on non-numeric text, so a bad port or size
// stops the program before connecting.
string Argument(int index, string fallback) => args.Length > index ? args[index] : fallback;
var host = Argument(0, "127.0.0.1");
var port = int.Parse(Argument(1, "4228"));
var width = int.Parse(Argument(2, "64"));
var height = int.Parse(Argument(3, "48"));
var clearColor = new Color(int.Parse(Argument(4, "10")), int.Parse(Argument(5, "20")), int.Parse(Argument(6, "30")));

using var client = new SmartInspectClient.SmartInspectClient();
// A failed connect is remembered instead of thrown, so the program renders without the console and
// SendPacket then returns false.
client.TryConnectTcpAndRememberIfFailed(host, port);
Console.WriteLine(client.HasConnectAlreadyFailed
    ? $"No log console at {host}:{port}; rendering without it."
    : $"Log console at {host}:{port}: {client.ConsoleBanner}");

// The sink is set before the renderer is built, so its construction lines are sent as well; each
// line goes as the entry's title with empty data.
GpuInteropLog.Sink = line =>
{
    Console.WriteLine(line);
    client.SendPacket(LogEntryType.Message, ViewerType.TitleViewer, "SelriDor.MonoGame example", "Renderer",
        line, Environment.MachineName, Array.Empty<byte>(), Environment.ProcessId, Environment.CurrentManagedThreadId);
};

void PrintFrame(HeadlessMonoGameRendererGL renderer, byte[] frame) =>
    Console.WriteLine($"Frame {renderer.Width}x{renderer.Height}: first pixel RGBA {frame[0]} {frame[1]} {frame[2]} {frame[3]}");

// With empty draws every pixel shows the clear colour, so with defaults both captures print 10 20
// 30 255; the second frame, after Resize, is 128x96.
using (var renderer = new HeadlessMonoGameRendererGL(width, height))
{
    PrintFrame(renderer, renderer.RenderAndCapture(clearColor, (_, _) => { }));
    // Render draws without reading pixels back, so nothing is printed for it.
    renderer.Render(clearColor, (_, _) => { });
    renderer.Resize(width * 2, height * 2);
    PrintFrame(renderer, renderer.RenderAndCapture(clearColor, (_, _) => { }));
}

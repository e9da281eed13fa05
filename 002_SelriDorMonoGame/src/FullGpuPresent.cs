using System;
using Avalonia;

namespace SelriDor.MonoGame;

/// <summary>A fully rendered CPU frame handed from renderer to Avalonia.</summary>
internal sealed record CpuPresentFrame(byte[] Buffer, PixelSize Size);

/// <summary>A latest-completed-frame channel.</summary>
internal sealed class CpuPresentFrameChannel
{
    private volatile CpuPresentFrame? _current;
    // The frame that the last Publish replaced; its buffer is the one handed out again, once.
    private CpuPresentFrame? _retired;
    public CpuPresentFrame? Current => _current;
    public byte[] RentBuffer(PixelSize size, int byteCount)
    {
        var retired = Interlocked.Exchange(ref _retired, null);
        return retired is not null && retired.Size == size && retired.Buffer.Length == byteCount
            ? retired.Buffer
            : new byte[byteCount];
    }
    public void Publish(byte[] buffer, PixelSize size) => _retired = Interlocked.Exchange(ref _current, new(buffer, size));
}

/// <summary>Structured diagnostics for the interop pipeline.</summary>
public static class GpuInteropLog
{
    /// <summary>Receives each diagnostic message, if set.</summary>
    public static Action<string>? Sink;
    public static void Write(string message) => Sink?.Invoke(message);
}

using Avalonia;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using System;
using System.Threading;

namespace SelriDor.MonoGame;

/// <summary>
/// A macOS IOSurface-backed shared GL texture. You draw into it with GL, pass it
/// to an <see cref="ICompositionGpuInterop"/> via <see cref="Import"/>, and get
/// back an <see cref="ICompositionImportedGpuImage"/> your composition visual
/// renders. The IOSurface handle is imported directly.
///
/// Disposing frees the GL and IOSurface resources; it does not by itself
/// guarantee that consumers' imports have finished.
///
/// May only be created while a context is current (inside a draw).
/// </summary>
internal sealed class IOSurfaceTexture : IDisposable
{
    private const int GL_NEAREST = 0x2600;
    private const uint GL_DEPTH24_STENCIL8 = 0x88F0;
    private const uint GL_DEPTH_STENCIL_ATTACHMENT = 0x821A;

    private nint _ioSurface;
    private uint _glTexture;
    private uint _fbo;
    private uint _depthRbo;
    private int _disposed;

    public PixelSize Size { get; }

    /// <summary>GL framebuffer name for the shared IOSurface-backed color texture.</summary>
    public uint Fbo => _fbo;

    /// <summary>GL texture name bound to the shared IOSurface.</summary>
    public uint GlTexture => _glTexture;

    /// <summary>Native IOSurfaceRef handle owned by this wrapper.</summary>
    public nint IOSurfaceHandle => _ioSurface;

    public IOSurfaceTexture(PixelSize size)
    {
        Size = size;

        // The surface must exist before CreateGlResources, which binds it into the texture.
        _ioSurface = IOSurfaceInterop.CreateIOSurface(size.Width, size.Height);
        if (_ioSurface == IntPtr.Zero)
            throw new InvalidOperationException("IOSurfaceCreate returned null");

        // Logs the real row stride against the tight one. For example, width 100 gives a tight 400
        // bytes, and a larger bytesPerRow means the rows are padded.
        GpuInteropLog.Write($"[IOSurfaceTexture] Created IOSurface {IOSurfaceInterop.IOSurfaceGetID(_ioSurface)}, {size.Width}x{size.Height}, bytesPerRow={IOSurfaceInterop.IOSurfaceGetBytesPerRow(_ioSurface)} " +
            $"(tight would be {size.Width * 4})");

        try
        {
            CreateGlResources(size);
        }
        catch
        {
            // No caller gets this object to dispose, so release what was made before rethrowing.
            Dispose();
            throw;
        }
    }

    private void CreateGlResources(PixelSize size)
    {
        // CGLTexImageIOSurface2D takes the context explicitly, and the GL names below are created
        // in whichever context is current.
        var cglCtx = IOSurfaceInterop.CGLGetCurrentContext();
        if (cglCtx == IntPtr.Zero)
            throw new InvalidOperationException("No current CGL context — IOSurfaceTexture must be created within a GL render pass");

        // 1. Create and bind shared texture
        IOSurfaceInterop.glGenTextures(1, out _glTexture);
        // The rectangle target is used for the IOSurface binding and again for the FBO attachment;
        // the two must match.
        IOSurfaceInterop.glBindTexture(IOSurfaceInterop.GL_TEXTURE_RECTANGLE, _glTexture);
        // Nearest filtering maps texels one to one, with no blending between neighbours.
        IOSurfaceInterop.glTexParameteri(IOSurfaceInterop.GL_TEXTURE_RECTANGLE, IOSurfaceInterop.GL_TEXTURE_MIN_FILTER, GL_NEAREST);
        IOSurfaceInterop.glTexParameteri(IOSurfaceInterop.GL_TEXTURE_RECTANGLE, IOSurfaceInterop.GL_TEXTURE_MAG_FILTER, GL_NEAREST);

        // 2. CGLTexImageIOSurface2D binds the IOSurface to the currently-bound texture
        var err = IOSurfaceInterop.CGLTexImageIOSurface2D(
            cglCtx,
            IOSurfaceInterop.GL_TEXTURE_RECTANGLE,
            IOSurfaceInterop.GL_RGBA,
            size.Width,
            size.Height,
            IOSurfaceInterop.GL_BGRA,
            IOSurfaceInterop.GL_UNSIGNED_INT_8_8_8_8_REV,
            _ioSurface,
            0);
        if (err != 0)
        {
            GpuInteropLog.Write($"[IOSurfaceTexture] CGLTexImageIOSurface2D failed with error {err}");
            throw new InvalidOperationException($"CGLTexImageIOSurface2D failed: CGL error {err}");
        }
        // Unbinding keeps later texture calls on this unit from altering the shared texture.
        IOSurfaceInterop.glBindTexture(IOSurfaceInterop.GL_TEXTURE_RECTANGLE, 0);

        // 3. Create FBO with depth-stencil buffer
        IOSurfaceInterop.glGenFramebuffers(1, out _fbo);
        IOSurfaceInterop.glBindFramebuffer(IOSurfaceInterop.GL_FRAMEBUFFER, _fbo);
        // Level 0 is the only level the IOSurface binding provides.
        IOSurfaceInterop.glFramebufferTexture2D(
            IOSurfaceInterop.GL_FRAMEBUFFER,
            IOSurfaceInterop.GL_COLOR_ATTACHMENT0,
            IOSurfaceInterop.GL_TEXTURE_RECTANGLE,
            _glTexture,
            0);

        IOSurfaceInterop.glGenRenderbuffers(1, out _depthRbo);
        IOSurfaceInterop.glBindRenderbuffer(IOSurfaceInterop.GL_RENDERBUFFER, _depthRbo);
        // Depth-stencil storage matches the color size, so both attachments cover the whole
        // surface.
        IOSurfaceInterop.glRenderbufferStorage(
            IOSurfaceInterop.GL_RENDERBUFFER,
            GL_DEPTH24_STENCIL8,
            size.Width,
            size.Height);
        IOSurfaceInterop.glFramebufferRenderbuffer(
            IOSurfaceInterop.GL_FRAMEBUFFER,
            GL_DEPTH_STENCIL_ATTACHMENT,
            IOSurfaceInterop.GL_RENDERBUFFER,
            _depthRbo);

        // The status check applies to the bound FBO, so it must run before the unbind below.
        var status = IOSurfaceInterop.glCheckFramebufferStatus(IOSurfaceInterop.GL_FRAMEBUFFER);
        if (status != IOSurfaceInterop.GL_FRAMEBUFFER_COMPLETE)
        {
            GpuInteropLog.Write($"[IOSurfaceTexture] Framebuffer incomplete: 0x{status:X}");
            throw new InvalidOperationException($"Framebuffer incomplete: 0x{status:X}");
        }

        IOSurfaceInterop.glBindFramebuffer(IOSurfaceInterop.GL_FRAMEBUFFER, 0);
        IOSurfaceInterop.glBindRenderbuffer(IOSurfaceInterop.GL_RENDERBUFFER, 0);

        // A leftover GL error is only logged; construction still succeeds.
        var glErr = IOSurfaceInterop.glGetError();
        if (glErr != IOSurfaceInterop.GL_NO_ERROR)
        {
            GpuInteropLog.Write($"[IOSurfaceTexture] GL error after setup: 0x{glErr:X}");
        }

        GpuInteropLog.Write($"[IOSurfaceTexture] GL resources created: tex={_glTexture}, fbo={_fbo}, depth={_depthRbo}");
    }

    public ICompositionImportedGpuImage Import(ICompositionGpuInterop interop)
    {
        // Dispose zeroes _ioSurface, so importing after it would hand out a null handle.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // B8G8R8A8 matches the GL_BGRA layout used when binding the surface above.
        var props = new PlatformGraphicsExternalImageProperties
        {
            Width = Size.Width,
            Height = Size.Height,
            Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
            TopLeftOrigin = true
        };

        // The handle type string tells the interop the pointer is an IOSurfaceRef. This wrapper's
        // own release still happens in Dispose.
        var handle = new PlatformHandle(_ioSurface, "IOSurfaceRef");
        return interop.ImportImage(handle, props);
    }

    public void Dispose()
    {
        // Frees GL/CF resources; this does NOT by itself guarantee that
        // consumers' imports finished.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Only the first Dispose gets past the exchange above. The GL deletes act on the current
        // context, so call this with the creating context current.
        if (_fbo != 0)
        {
            IOSurfaceInterop.glDeleteFramebuffers(1, ref _fbo);
            _fbo = 0;
        }

        if (_depthRbo != 0)
        {
            IOSurfaceInterop.glDeleteRenderbuffers(1, ref _depthRbo);
            _depthRbo = 0;
        }

        if (_glTexture != 0)
        {
            IOSurfaceInterop.glDeleteTextures(1, ref _glTexture);
            _glTexture = 0;
        }

        // The IOSurface is released last, after the texture bound to it has been deleted.
        if (_ioSurface != IntPtr.Zero)
        {
            IOSurfaceInterop.CFRelease(_ioSurface);
            _ioSurface = IntPtr.Zero;
        }

        GpuInteropLog.Write("[IOSurfaceTexture] Disposed");
    }
}

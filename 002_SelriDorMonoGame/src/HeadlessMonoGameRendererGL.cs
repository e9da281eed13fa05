/*
 * Renders MonoGame draw callbacks offscreen, with no window. The constructor builds a
 * GraphicsDevice, captures the CGL context that device made current, then creates a RenderTarget2D
 * and an IOSurfaceTexture of the requested size. Render draws into the render target and blits the
 * result into the IOSurface framebuffer. RenderAndCapture instead reads the render target back
 * into a CPU byte array. Every later GL step runs through CglContextGate with the captured
 * context, nested inside RenderLock or GlExclusive, so draws, resizes and tear-down on the shared
 * device do not overlap.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Avalonia;
using static SelriDor.MonoGame.IOSurfaceInterop;

namespace SelriDor.MonoGame;

/// <summary>
/// Headless MonoGame renderer using IOSurface + CGL + FBO pipeline.
/// Renders to an offscreen GL texture backed by IOSurface, copies to
/// a CPU-accessible IOSurface for readback.
/// </summary>
public sealed class HeadlessMonoGameRendererGL : IDisposable
{
    private GraphicsDevice? _graphicsDevice;
    /// <summary>
    /// Captured once in the constructor and passed to every gate call. Dispose sets it back to
    /// zero.
    /// </summary>
    private nint _cglContext;

    private RenderTarget2D? _renderTarget;
    private IOSurfaceTexture? _ioSurfaceTexture;

    private int _width;
    private int _height;

    /// <summary>
    /// 0 while live and 1 once disposed. It is an int so that Interlocked can test and set it
    /// atomically.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Throws after Dispose has nulled the device, and also if construction failed before the
    /// device existed.
    /// </summary>
    public GraphicsDevice Device => _graphicsDevice ?? throw new ObjectDisposedException(nameof(HeadlessMonoGameRendererGL));

    public int Width => _width;
    public int Height => _height;

    public HeadlessMonoGameRendererGL(int width, int height)
    {
        _width = width;
        _height = height;

        GpuInteropMonoGameControlGL.EnsureMonoGameSdlInitialized();
        // Device creation is serialized through a shared lock. The finally block releases it even
        // on failure. The OnAfterSdlDeviceCreated hook runs only after the lock is released, and
        // only if construction succeeded.
        GpuInteropMonoGameControlGL._deviceCreationLock.Wait();
        try
        {
            MonoGameThreadHelper.RunWithMainThreadOverride(() =>
            {
                // The back buffer is 1x1 because all drawing targets _renderTarget. The real size
                // lives there.
                var presentParams = new PresentationParameters
                {
                    BackBufferWidth = 1,
                    BackBufferHeight = 1,
                    BackBufferFormat = SurfaceFormat.Color,
                    DepthStencilFormat = DepthFormat.Depth24,
                    IsFullScreen = false,
                    PresentationInterval = PresentInterval.Immediate
                };
                _graphicsDevice = new GraphicsDevice(
                    GraphicsAdapter.DefaultAdapter,
                    GraphicsProfile.HiDef,
                    presentParams);

                // Read on the same thread, immediately after the device was created, so it returns
                // the context that creation made current.
                _cglContext = CGLGetCurrentContext();

                string adapterDesc = _cglContext != IntPtr.Zero
                    ? _graphicsDevice.Adapter.Description
                    : "<no current GL context>";
                GpuInteropLog.Write($"[HeadlessGL] Device: {adapterDesc}, ctx=0x{_cglContext:X}, " +
                              $"thread={Environment.CurrentManagedThreadId} " +
                              $"(pool={Thread.CurrentThread.IsThreadPoolThread})");

                if (_cglContext == IntPtr.Zero)
                {
                    // Without a current context, GL work for this renderer
                    // is skipped by the CGL gate.
                    GpuInteropLog.Write("[HeadlessGL] WARNING: no current CGL context after new GraphicsDevice() — " +
                                  "GL work for this renderer will be skipped rather than faulting.");
                }

                MonoGameThreadHelper.RunWithRenderLock(() =>
                {
                    _renderTarget = new RenderTarget2D(
                        _graphicsDevice,
                        width,
                        height,
                        false,
                        SurfaceFormat.Color,
                        DepthFormat.Depth24Stencil8);
                });

                MonoGameThreadHelper.RunGlExclusive(() =>
                {
                    _ioSurfaceTexture = new IOSurfaceTexture(new PixelSize(width, height));
                });
            });
        }
        catch
        {
            // Releases whatever was built before the failure. Dispose null-checks each resource,
            // so a partial build is fine.
            Dispose();
            throw;
        }
        finally
        {
            GpuInteropMonoGameControlGL._deviceCreationLock.Release();
        }

        GpuInteropMonoGameControlGL.OnAfterSdlDeviceCreated?.Invoke();
    }

    public void Resize(int width, int height)
    {
        // Skips the rebuild when the size is unchanged, so resources are only torn down when
        // needed.
        if (width == _width && height == _height)
            return;

        // CGL-gate the whole resize region: Render() holds RenderLock +
        // GlExclusive + CGL across its draw and FBO blit and must not
        // overlap a tear-down/rebuild of the same FBO textures.
        CglContextGate.Run(_cglContext, CglContextGate.Gate.Render, "HeadlessGL.Resize", () =>
        {
            MonoGameThreadHelper.RunWithRenderLock(() =>
            {
                _renderTarget?.Dispose();
                _renderTarget = new RenderTarget2D(
                    _graphicsDevice!,
                    width,
                    height,
                    false,
                    SurfaceFormat.Color,
                    DepthFormat.Depth24Stencil8);
            });

            MonoGameThreadHelper.RunGlExclusive(() =>
            {
                _ioSurfaceTexture?.Dispose();
                _ioSurfaceTexture = new IOSurfaceTexture(new PixelSize(width, height));
            });

            // The size fields change only after both resources are rebuilt at the new size. Size
            // checks and render calls therefore never see new dimensions paired with old
            // resources.
            _width = width;
            _height = height;
        });
    }

    /// <summary>
    /// Runs <paramref name="action"/> on this renderer's retained CGL context
    /// under the CGL render gate. Unlike <see cref="Render"/> this issues no
    /// draw — it only performs context-gated GL work.
    /// </summary>
    public void RunOnContext(Action action)
    {
        CglContextGate.Run(_cglContext, CglContextGate.Gate.Render,
            "HeadlessGL.RunOnContext", action);
    }

    public void RenderAndCapture(Color clearColor, Action<GraphicsDevice, GameTime> draw, byte[] buffer)
    {
        // The buffer holds 4 bytes per pixel, matching SurfaceFormat.Color. For example, 640x480
        // needs 640*480*4 = 1,228,800 bytes.
        int expectedLength = _width * _height * 4;
        if (buffer.Length != expectedLength)
        {
            throw new ArgumentException($"Buffer length {buffer.Length} does not match expected {expectedLength} ({_width}x{_height}x4)");
        }

        // CompareExchange(ref x, 0, 0) is an atomic read of the flag. It never changes the value.
        ObjectDisposedException.ThrowIf(Interlocked.CompareExchange(ref _disposed, 0, 0) != 0, this);

        CglContextGate.Run(_cglContext, CglContextGate.Gate.Render, "HeadlessGL.RenderAndCapture", () =>
        {
            // Draw + CPU readback in one gate region: SetRenderTarget and
            // GetData must own the render target for the whole span, or a
            // concurrent Render() would redirect GetData to its own target.
            _graphicsDevice!.SetRenderTarget(_renderTarget);
            _graphicsDevice.Viewport = new Viewport(0, 0, _width, _height);
            _graphicsDevice.Clear(clearColor);

            // Every call gets zero total time and a fixed 16 ms elapsed time. Draw callbacks see
            // no real clock.
            var gameTime = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));
            draw(_graphicsDevice, gameTime);

            // The target is unbound before GetData reads it.
            _graphicsDevice.SetRenderTarget(null);

            _renderTarget!.GetData(buffer);
        });
    }

    /// <summary>
    /// Allocates a fresh array of exactly the expected length on every call, so the length check
    /// always passes.
    /// </summary>
    public byte[] RenderAndCapture(Color clearColor, Action<GraphicsDevice, GameTime> draw)
    {
        var buffer = new byte[_width * _height * 4];
        RenderAndCapture(clearColor, draw, buffer);
        return buffer;
    }

    public void Render(Color clearColor, Action<GraphicsDevice, GameTime> draw)
    {
        ObjectDisposedException.ThrowIf(Interlocked.CompareExchange(ref _disposed, 0, 0) != 0, this);

        CglContextGate.Run(_cglContext, CglContextGate.Gate.Render, "HeadlessGL.Render", () =>
        {
        // RenderLock: draw + FBO blit are one graphics unit, not
        // interleavable with a sibling control rendering on the same
        // shared device.
        MonoGameThreadHelper.RunWithRenderLock(() =>
        {
            _graphicsDevice!.SetRenderTarget(_renderTarget);
            _graphicsDevice.Viewport = new Viewport(0, 0, _width, _height);
            _graphicsDevice.Clear(clearColor);

            var gameTime = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));
            draw(_graphicsDevice, gameTime);

            // Blit from MonoGame's bound render target to our IOSurface FBO.
            glBindFramebuffer(GL_DRAW_FRAMEBUFFER, _ioSurfaceTexture!.Fbo);
            // Source and destination rectangles are identical, so GL_NEAREST only copies pixels
            // and never filters them. The read framebuffer is still the one MonoGame bound for
            // _renderTarget.
            glBlitFramebuffer(
                0, 0, _width, _height,
                0, 0, _width, _height,
                GL_COLOR_BUFFER_BIT,
                GL_NEAREST);
            // GL_FRAMEBUFFER clears both the read and draw bindings before MonoGame resets its own
            // target.
            glBindFramebuffer(GL_FRAMEBUFFER, 0);

            _graphicsDevice.SetRenderTarget(null);
        });

        // Runs after the RenderLock region but still inside the CGL gate. It submits the queued
        // draw and blit commands to the GPU.
        MonoGameThreadHelper.RunGlExclusive(glFlush);
        });
    }

    public void Dispose()
    {
        // The atomic swap lets only the first call proceed. Later and concurrent calls return at
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        CglContextGate.Run(_cglContext, CglContextGate.Gate.DeviceLifetime, "HeadlessGL.Dispose", () =>
        {
            // The IOSurface texture is released first. The render target and then the device
            // follow under the main-thread override, the same override used when they were
            // created.
            MonoGameThreadHelper.RunGlExclusive(() =>
            {
                _ioSurfaceTexture?.Dispose();
                _ioSurfaceTexture = null;
            });

            MonoGameThreadHelper.RunWithMainThreadOverride(() =>
            {
                _renderTarget?.Dispose();
                _renderTarget = null;

                _graphicsDevice?.Dispose();
                _graphicsDevice = null;
            });
        });

        // Cleared only after the gated tear-down, because that region still needed the context.
        _cglContext = IntPtr.Zero;
        GpuInteropLog.Write("[HeadlessGL] Disposed");
    }
}

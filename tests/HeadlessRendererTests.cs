/*
 * Tests HeadlessMonoGameRendererGL and the IOSurfaceInterop helpers it builds on. Each GL test
 * body goes through GlThread.Run, so every renderer is created, used and disposed on that one
 * thread. The constructor points the static GpuInteropLog.Sink at a queue owned by the test
 * instance, and assertions then check which diagnostic lines the renderer wrote. Pixel checks read
 * back RGBA bytes and compare each pixel with one colour.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SelriDor.MonoGame;
using Xunit;
using static SelriDor.MonoGame.IOSurfaceInterop;

namespace Tests;

/// <summary>
/// With DisableParallelization, the classes in this collection never run alongside any other test,
/// which keeps the shared GL state and the static log sink to one test at a time.
/// </summary>
[CollectionDefinition("GL", DisableParallelization = true)]
public sealed class GlCollection;

[Collection("GL")]
public sealed class HeadlessRendererTests
{
    static readonly Color ClearColor = new(10, 20, 30);
    static readonly Color DrawColor = new(200, 100, 50);
    static readonly Action<GraphicsDevice, GameTime> ClearToDrawColor = (device, _) => device.Clear(DrawColor);

    readonly ConcurrentQueue<string> _log = new();

    /// <summary>
    /// xunit builds a new instance for each test, so each test replaces the static sink with its
    /// own empty queue; this only works because the collection runs its tests one at a time.
    /// </summary>
    public HeadlessRendererTests() => GpuInteropLog.Sink = _log.Enqueue;

    static void AssertEveryPixel(Color expected, byte[] pixels, int width, int height)
    {
        // For 4x3 the buffer must be 4 * 3 * 4 = 48 bytes; Chunk(4) then cuts it into 12 pixels,
        // each compared in R, G, B, A order.
        Assert.Equal(width * height * 4, pixels.Length);
        Assert.All(pixels.Chunk(4), pixel => Assert.Equal(new[] { expected.R, expected.G, expected.B, expected.A }, pixel));
    }

    [Fact]
    public void A_new_renderer_has_a_device_on_a_current_context()
    {
        GlThread.Run(() =>
        {
            using var renderer = new HeadlessMonoGameRendererGL(4, 3);

            Assert.Equal((4, 3), (renderer.Width, renderer.Height));
            // Assert.Single fails on zero device lines or on two of them; the line must name the
            // adapter and must not report a zero context handle.
            var device = Assert.Single(_log, line => line.StartsWith("[HeadlessGL] Device: "));
            Assert.Contains(renderer.Device.Adapter.Description, device);
            Assert.DoesNotContain("ctx=0x0,", device);
        });
    }

    [Fact]
    public void RenderAndCapture_reads_back_what_the_draw_rendered()
    {
        GlThread.Run(() =>
        {
            using var renderer = new HeadlessMonoGameRendererGL(4, 3);

            AssertEveryPixel(DrawColor, renderer.RenderAndCapture(ClearColor, ClearToDrawColor), 4, 3);
            // An empty draw leaves the clear colour, so the clear is applied before the draw
            // callback runs.
            AssertEveryPixel(ClearColor, renderer.RenderAndCapture(ClearColor, (_, _) => { }), 4, 3);
            // A caller buffer one byte short (47 instead of 48) must be refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => renderer.RenderAndCapture(ClearColor, ClearToDrawColor, new byte[4 * 3 * 4 - 1]));
        });
    }

    [Fact]
    public void Render_blits_into_the_IOSurface_framebuffer()
    {
        GlThread.Run(() =>
        {
            using var renderer = new HeadlessMonoGameRendererGL(4, 3);
            // Reads the private _ioSurfaceTexture field by name, so renaming that field breaks
            // this test.
            var surfaceTexture = (IOSurfaceTexture)typeof(HeadlessMonoGameRendererGL)
                .GetField("_ioSurfaceTexture", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(renderer)!;

            renderer.Render(ClearColor, ClearToDrawColor);

            var pixels = new byte[4 * 3 * 4];
            // The read-back runs inside RunOnContext because the IOSurface framebuffer belongs to
            // the renderer's context; the read binding is reset to 0 afterwards.
            renderer.RunOnContext(() =>
            {
                glBindFramebuffer(GL_READ_FRAMEBUFFER, surfaceTexture.Fbo);
                glReadPixels(0, 0, 4, 3, GL_RGBA, 0x1401 /* GL_UNSIGNED_BYTE */, pixels);
                glBindFramebuffer(GL_READ_FRAMEBUFFER, 0);
            });
            AssertEveryPixel(DrawColor, pixels, 4, 3);
        });
    }

    [Fact]
    public void Resize_rebuilds_for_a_new_size_only()
    {
        GlThread.Run(() =>
        {
            using var renderer = new HeadlessMonoGameRendererGL(4, 3);

            renderer.Resize(6, 5);
            Assert.Equal((6, 5), (renderer.Width, renderer.Height));
            AssertEveryPixel(DrawColor, renderer.RenderAndCapture(ClearColor, ClearToDrawColor), 6, 5);

            // The log is cleared so the second Resize to the same 6x5 can be shown to log nothing,
            // meaning nothing was rebuilt.
            _log.Clear();
            renderer.Resize(6, 5);
            Assert.Empty(_log);
        });
    }

    [Fact]
    public void RunOnContext_makes_the_renderers_context_current_and_restores_the_previous_one()
    {
        GlThread.Run(() =>
        {
            using var renderer = new HeadlessMonoGameRendererGL(4, 3);
            // After construction the renderer's context is current on this thread; clearing it to
            // zero lets the test show that RunOnContext makes it current and then puts zero back.
            var context = CGLGetCurrentContext();
            CGLSetCurrentContext(IntPtr.Zero);

            IntPtr currentInside = IntPtr.Zero;
            renderer.RunOnContext(() => currentInside = CGLGetCurrentContext());

            Assert.Equal(context, currentInside);
            Assert.Equal(IntPtr.Zero, CGLGetCurrentContext());
        });
    }

    [Fact]
    public void Dispose_is_idempotent_and_the_renderer_then_refuses_work()
    {
        GlThread.Run(() =>
        {
            var renderer = new HeadlessMonoGameRendererGL(4, 3);

            renderer.Dispose();
            renderer.Dispose();

            // The second Dispose must not log again.
            Assert.Single(_log, line => line == "[HeadlessGL] Disposed");
            Assert.Throws<ObjectDisposedException>(() => renderer.RenderAndCapture(ClearColor, ClearToDrawColor));
            Assert.Throws<ObjectDisposedException>(() => renderer.Render(ClearColor, ClearToDrawColor));
        });
    }

    [Fact]
    public void IOSurfaceInterop_helpers_make_an_aligned_surface_and_a_destroyable_context()
    {
        // This test runs outside GlThread. A 100x7 surface needs at least 400 bytes per row, and
        // the stride it gets must equal the aligned value IOSurfaceAlignProperty gives for 400.
        var surface = CreateIOSurface(100, 7);
        try
        {
            var bytesPerRow = IOSurfaceGetBytesPerRow(surface);
            Assert.True(bytesPerRow >= 100 * 4);
            Assert.Equal((nint)bytesPerRow, IOSurfaceAlignProperty(kIOSurfaceBytesPerRow, 100 * 4));
        }
        finally
        {
            CFRelease(surface);
        }

        var context = CreateOffscreenCGLContext();
        Assert.NotEqual(IntPtr.Zero, context);
        // CGLDestroyContext returns 0 when it succeeds.
        Assert.Equal(0, CGLDestroyContext(context));
    }
}

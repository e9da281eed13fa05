/*
 * Tests the rules of the helpers around the renderer: when CglContextGate runs or skips work, how
 * SdlGlContextCreationGuard treats a zero context, how MonoGameThreadHelper's gate behaves across
 * threads and how its teardown work reaches the caller, and how CpuPresentFrameChannel rotates
 * buffers. The class joins the GL collection, so it never runs alongside the renderer tests that
 * share these static helpers and the static log sink, which each instance points at its own queue.
 */
using System.Collections.Concurrent;
using Avalonia;
using SelriDor.MonoGame;
using Xunit;

namespace Tests;

[Collection("GL")]
public sealed class RendererRulesTests
{
    readonly ConcurrentQueue<string> _log = new();

    public RendererRulesTests() => GpuInteropLog.Sink = _log.Enqueue;

    [Fact]
    public void CglContextGate_skips_without_a_context_and_when_it_does_not_become_current()
    {
        var ran = false;
        // A zero context skips the body, returns false and logs why.
        Assert.False(CglContextGate.Run(IntPtr.Zero, CglContextGate.Gate.Render, "no context", () => ran = true));
        Assert.Contains(_log, line => line.StartsWith("[CglGate] SKIPPING no context: no CGL context"));

        var current = IntPtr.Zero;
        var set = new List<IntPtr>();
        // The two hooks replace the gate's reads and writes of the current context; at first the
        // reader always returns zero, so setting 0x1234 never seems to take.
        CglContextGate.ContextReaderForTests = () => current;
        CglContextGate.ContextSetterForTests = context => set.Add(context);
        try
        {
            Assert.False(CglContextGate.Run(0x1234, CglContextGate.Gate.DeviceLifetime, "not current", () => ran = true));
            Assert.Contains(_log, line => line.StartsWith("[CglGate] SKIPPING not current: CGL context not current"));
            // Even when the context did not become current, the gate first set 0x1234 and then
            // restored the previous context, zero.
            Assert.Equal(new IntPtr[] { 0x1234, IntPtr.Zero }, set);

            // Now the setter updates what the reader returns, so 0x1234 reads back as current, the
            // body sees it and the gate restores zero after it.
            CglContextGate.ContextSetterForTests = context => { set.Add(context); current = context; };
            set.Clear();
            Assert.True(CglContextGate.Run(0x1234, CglContextGate.Gate.Render, "current", () => ran = current == 0x1234));
            Assert.True(ran);
            Assert.Equal(new IntPtr[] { 0x1234, IntPtr.Zero }, set);
        }
        finally
        {
            // The hooks are static, so they are cleared in finally for later tests to reach the
            // real CGL calls.
            CglContextGate.ContextReaderForTests = null;
            CglContextGate.ContextSetterForTests = null;
        }
    }

    static class FakeSdlGl
    {
        /// <summary>
        /// The guard wraps this static delegate field: window 1 gives the context 0x42, any other
        /// window gives zero.
        /// </summary>
        public static Func<nint, nint> CreateContext = window => window == 1 ? 0x42 : 0;
    }

    [Fact]
    public void SdlGlContextCreationGuard_refuses_a_null_context_and_passes_a_real_one()
    {
        // An unknown field name gives FieldNotFound; the real field is wrapped, and the last
        // argument supplies the SDL error text put into the refusal message.
        Assert.Equal(SdlGlContextCreationGuard.InstallStatus.FieldNotFound,
            SdlGlContextCreationGuard.Install(typeof(FakeSdlGl), "Missing", () => ""));
        Assert.Equal(SdlGlContextCreationGuard.InstallStatus.Installed,
            SdlGlContextCreationGuard.Install(typeof(FakeSdlGl), nameof(FakeSdlGl.CreateContext), () => "no window"));
        // NullContextsRefused is a process-wide count, so the test checks the change in it, not
        // its value.
        var refusedBefore = SdlGlContextCreationGuard.NullContextsRefused;

        Assert.Equal(0x42, FakeSdlGl.CreateContext(1));
        // Through the guard, a zero context throws instead of returning, and the count goes up by
        // one.
        var refusal = Assert.Throws<InvalidOperationException>(() => FakeSdlGl.CreateContext(2));
        Assert.Contains("SDL error: 'no window'", refusal.Message);
        Assert.Equal(refusedBefore + 1, SdlGlContextCreationGuard.NullContextsRefused);
    }

    [Fact]
    public void MonoGameThreadHelper_gate_is_reentrant_and_refuses_a_non_blocking_take_from_another_thread()
    {
        // Render lock, GL gate and a non-blocking take on the same thread nest without blocking,
        // and no timeout is logged.
        MonoGameThreadHelper.RunWithRenderLock(() => MonoGameThreadHelper.RunGlExclusive(() =>
        {
            using var nested = MonoGameThreadHelper.TryHoldGlGate();
            Assert.True(nested.Entered);
        }));
        Assert.DoesNotContain(_log, line => line.Contains("Timed out"));

        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The other thread holds the gate until release is set; waiting on held ensures the
        // non-blocking take happens while it is held, and after Join the gate is free again.
        var holder = new Thread(() => MonoGameThreadHelper.RunGlExclusive(() => { held.Set(); release.Wait(); }));
        holder.Start();
        held.Wait();
        using (var hold = MonoGameThreadHelper.TryHoldGlGate())
            Assert.False(hold.Entered);
        release.Set();
        holder.Join();

        using (var hold = MonoGameThreadHelper.TryHoldGlGate())
            Assert.True(hold.Entered);
    }

    [Fact]
    public void RunDeviceTeardown_offloaded_work_is_awaited_and_inline_faults_reach_the_caller()
    {
        var finished = false;
        // With callerIsUiThread true, WaitForPendingDeviceTeardowns must return true within 5000
        // ms with the work finished; with false, an exception thrown by the work reaches the
        // caller.
        MonoGameThreadHelper.RunDeviceTeardown(() => { Thread.Sleep(100); finished = true; }, callerIsUiThread: true);

        Assert.True(MonoGameThreadHelper.WaitForPendingDeviceTeardowns(5000));
        Assert.True(finished);
        Assert.Throws<InvalidOperationException>(() =>
            MonoGameThreadHelper.RunDeviceTeardown(() => throw new InvalidOperationException(), callerIsUiThread: false));
    }

    [Fact]
    public void CpuPresentFrameChannel_never_hands_the_published_buffer_back_to_the_renderer()
    {
        var channel = new CpuPresentFrameChannel();
        var size = new PixelSize(2, 2);
        // The published buffer is never rented out again while it is current: after the second
        // publish, the first buffer comes back, so two buffers alternate.
        var first = channel.RentBuffer(size, 16);
        channel.Publish(first, size);
        var second = channel.RentBuffer(size, 16);

        Assert.NotSame(channel.Current!.Buffer, second);
        channel.Publish(second, size);
        Assert.Same(first, channel.RentBuffer(size, 16));
    }
}

using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Graphics;

namespace SelriDor.MonoGame;

/// <summary>
/// MonoGame UI-thread assertions fire on cross-thread access (EnsureUIThread).
/// These helpers set the private static _mainThreadId to the calling thread
/// before running an action.
///
/// The override and the action run under a gate (_mainThreadIdLock) that is
/// held for the entire block and is reentrant per thread.
///
/// Non-blocking callers use `using`:
///
///     using (var hold = MonoGameThreadHelper.TryHoldGlGate())
///     {
///         if (!hold.Entered) return;
///         // ... MonoGame GL work ...
///     }
/// </summary>
internal static class MonoGameThreadHelper
{
    /// <summary>
    /// This is the wait budget for RunWithRenderLock and RunGlExclusive.
    /// </summary>
    internal const int RenderLockTimeoutMs = 3000;

    /// <summary>
    /// Gate wait budget for device lifetime operations.
    /// </summary>
    internal const int DeviceLifetimeLockTimeoutMs = 5000;

    /// <summary>
    /// This is null when the type or field is not found. Gated runs then skip the id override but
    /// still serialize.
    /// </summary>
    internal static readonly FieldInfo? MainThreadIdField =
        typeof(GraphicsDevice).Assembly
            .GetType("Microsoft.Xna.Framework.Threading")?
            .GetField("_mainThreadId", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Gate serializing MonoGame device work and the _mainThreadId override.
    /// </summary>
    private static readonly SemaphoreSlim _mainThreadIdLock = new(1, 1);

    // Reentrant-take guard. SemaphoreSlim is NOT reentrant: a thread that
    // already owns _mainThreadIdLock re-taking it would otherwise block
    // until its wait budget expired. The depth counter makes nested holds
    // on the owning thread free. ([ThreadStatic] fields initialise once
    // per thread; the counter balances around each synchronised section.)
    [ThreadStatic]
    private static int _gateDepth;
    // True iff this thread acquired _mainThreadIdLock for the current
    // depth>0 run. EnterGate's timeout path leaves it FALSE so the
    // matching Exit does not release a semaphore this thread never
    // acquired (double-release corrupts the lock for other threads).
    [ThreadStatic]
    private static bool _gateSemaphoreHeld;

    // ---- non-blocking hold accounting ---------------------
    // Granted / refused non-blocking holds.
    private static long _nonBlockingHoldsGranted;
    /// <summary>
    /// These are changed only through Interlocked in TryHoldGlGate.
    /// </summary>
    private static long _nonBlockingHoldsRefused;

    // ---- device teardown accounting ---------------------
    // Interlocked counters: the offloaded teardown completes on a
    // thread-pool worker while other threads read the same totals.
    private static long _deviceTeardownsOffloaded;
    private static long _deviceTeardownsRunInline;
    private static long _deviceTeardownsCompleted;
    private static long _deviceTeardownsFaulted;

    // Number of offloaded teardowns not yet finished; mutated only under
    // _teardownAccounting.
    private static int _pendingDeviceTeardowns;
    private static readonly object _teardownAccounting = new();

    // Manual-reset gate signalled when _pendingDeviceTeardowns == 0.
    // Invariant: Set iff pending == 0, Reset iff pending > 0; mutated only
    // under _teardownAccounting. RunDeviceTeardown increments BEFORE
    // Task.Run, the worker decrements AFTER body completion, so pending
    // counts queued-but-not-running teardowns too.
    private static readonly ManualResetEventSlim _deviceTeardownsIdle =
        new(initialState: true);

    /// <summary>
    /// Interlocked.Read keeps the 64-bit reads atomic on every platform.
    /// </summary>
    internal static long NonBlockingHoldsGranted =>
        Interlocked.Read(ref _nonBlockingHoldsGranted);

    internal static long NonBlockingHoldsRefused =>
        Interlocked.Read(ref _nonBlockingHoldsRefused);

    internal static long DeviceTeardownsOffloaded =>
        Interlocked.Read(ref _deviceTeardownsOffloaded);

    internal static long DeviceTeardownsRunInline =>
        Interlocked.Read(ref _deviceTeardownsRunInline);

    internal static long DeviceTeardownsCompleted =>
        Interlocked.Read(ref _deviceTeardownsCompleted);

    internal static long DeviceTeardownsFaulted =>
        Interlocked.Read(ref _deviceTeardownsFaulted);

    /// <summary>
    /// True while this thread holds the gate (depth above zero).
    /// </summary>
    internal static bool HoldsGlGate => _gateDepth > 0;

    static MonoGameThreadHelper()
    {
        if (MainThreadIdField == null)
        {
            GpuInteropLog.Write(
                "[MonoGameThread] WARNING: Microsoft.Xna.Framework.Threading._mainThreadId not found " +
                "— the EnsureUIThread bypass is disabled and off-main-thread rendering will fail.");
        }
    }

    /// <summary>
    /// Run an action with MonoGame's UI-thread assertion suppressed.
    /// Use when the calling code is known to be safe off-main-thread.
    ///
    /// Acquisition is bounded: a thread that can't take the lock within
    /// DeviceLifetimeLockTimeoutMs logs and proceeds unsynchronised rather
    /// than wedging.
    /// </summary>
    public static void RunWithMainThreadOverride(Action action)
        => RunWithMainThreadId(action, timeoutMs: DeviceLifetimeLockTimeoutMs,
            what: "device lifetime");

    public static void RunWithRenderLock(Action action)
        => RunWithMainThreadId(action, RenderLockTimeoutMs, "render");

    /// <summary>
    /// Run an action under the gate without touching _mainThreadId.
    /// Bounded by RenderLockTimeoutMs; on expiry it logs and proceeds
    /// unsynchronised.
    /// </summary>
    public static void RunGlExclusive(Action action)
    {
        RunUnderGate(action, RenderLockTimeoutMs, "gl", setMainThreadId: false);
    }

    /// <summary>
    /// NON-BLOCKING gate take for caller threads that must not suspend on
    /// the gate. Use `using var hold = ...TryHoldGlGate(); if (!hold.Entered)
    /// return;` and skip the gated work when it fails. A thread that already
    /// holds the gate always enters.
    /// </summary>
    public static GateHold TryHoldGlGate()
    {
        // With a timeout of 0, Wait returns at once. A thread already inside the gate skips the
        // wait and enters. A refused take leaves the depth unchanged.
        bool entered = EnterGate(0, "gl (non-blocking)",
            proceedUnsynchronisedOnTimeout: false);
        if (entered)
            Interlocked.Increment(ref _nonBlockingHoldsGranted);
        else
            Interlocked.Increment(ref _nonBlockingHoldsRefused);

        // Dispose the hold exactly once, on this thread. Copies share Entered, so disposing two
        // copies exits the gate twice.
        return new GateHold(entered);
    }

    /// <summary>
    /// Run a device teardown. Off the UI thread it runs inline and its
    /// failures propagate to the caller. On the UI thread it is offloaded
    /// to a thread-pool worker so the UI thread never takes the device
    /// gate's bounded waits; <see cref="WaitForPendingDeviceTeardowns"/>
    /// waits for such offloaded teardowns.
    /// </summary>
    public static void RunDeviceTeardown(
        Action teardown,
        bool callerIsUiThread)
    {
        // The check comes before any counter moves, so a null teardown changes no totals.
        ArgumentNullException.ThrowIfNull(teardown);

        // Inline teardowns never touch the pending count, so WaitForPendingDeviceTeardowns does
        // not wait for them.
        if (!callerIsUiThread)
        {
            Interlocked.Increment(ref _deviceTeardownsRunInline);
            RunTeardownBody(teardown, offloaded: false);
            return;
        }

        Interlocked.Increment(ref _deviceTeardownsOffloaded);
        // pending += 1 BEFORE Task.Run so a waiter cannot observe idle
        // while the worker is queued-but-not-yet-running.
        lock (_teardownAccounting)
        {
            _pendingDeviceTeardowns++;
            _deviceTeardownsIdle.Reset();
        }
        GpuInteropLog.Write(
            "[MonoGameThread] Device teardown offloaded to a thread-pool worker " +
            "— the UI thread must not take the device gate's bounded waits (tallelin-studio#763).");
        // The task is not awaited. Offloaded faults show up only in the counters and the log. The
        // finally still decrements if the body or its logging throws.
        Task.Run(() =>
        {
            try
            {
                RunTeardownBody(teardown, offloaded: true);
            }
            finally
            {
                lock (_teardownAccounting)
                {
                    // -1 AFTER body completion so the gate stays Reset while
                    // the worker is still running teardown; last decrement 1->0
                    // Sets the gate, releasing any blocked waiter.
                    if (--_pendingDeviceTeardowns == 0)
                        _deviceTeardownsIdle.Set();
                }
            }
        });
    }

    private static void RunTeardownBody(Action teardown, bool offloaded)
    {
        string tag = offloaded ? "Offloaded" : "Inline";
        var sw = Stopwatch.StartNew();
        try
        {
            teardown();
            Interlocked.Increment(ref _deviceTeardownsCompleted);
            sw.Stop();
            // Timing is only logged for offloaded teardowns.
            if (offloaded)
            {
                GpuInteropLog.Write(
                    $"[MonoGameThread] {tag} device teardown finished in {sw.ElapsedMilliseconds}ms " +
                    $"on thread={Environment.CurrentManagedThreadId} " +
                    $"(pool={Thread.CurrentThread.IsThreadPoolThread}).");
            }
        }
        catch (Exception teardownEx)
        {
            Interlocked.Increment(ref _deviceTeardownsFaulted);
            sw.Stop();
            GpuInteropLog.Write(
                $"[MonoGameThread] {tag} device teardown FAULTED after {sw.ElapsedMilliseconds}ms: {teardownEx}");
            // An offloaded fault is swallowed here; only the inline path reaches a caller.
            if (!offloaded)
                throw; // inline path rethrows to the caller
        }
    }

    /// <summary>
    /// Wait until no offloaded device teardown is pending or the timeout
    /// expires. Returns true when none is pending.
    /// </summary>
    internal static bool WaitForPendingDeviceTeardowns(int timeoutMs)
    {
        // Returns true at once when nothing was ever offloaded, because the gate starts Set.
        // Timeout.Infinite (-1) waits without limit.
        return _deviceTeardownsIdle.Wait(timeoutMs);
    }

    /// <summary>
    /// Set MonoGame's UI-thread id to the current thread and run
    /// <paramref name="action"/>, serialized through _mainThreadIdLock.
    /// On timeout the action still runs, unsynchronised.
    /// </summary>
    private static void RunWithMainThreadId(Action action, int timeoutMs, string what)
    {
        RunUnderGate(action, timeoutMs, what, setMainThreadId: true);
    }

    /// <summary>
    /// Enter the device gate. At depth 0 the thread waits up to
    /// <paramref name="timeoutMs"/> for the semaphore; nested entries on
    /// the same thread only raise the depth.
    /// <paramref name="proceedUnsynchronisedOnTimeout"/> decides what a
    /// failed acquire does: log and enter unsynchronised, or fail.
    /// </summary>
    /// <returns>False on bounded-acquire failure with
    /// proceedUnsynchronisedOnTimeout == false; the caller must then
    /// skip the gated work.</returns>
    private static bool EnterGate(
        int timeoutMs,
        string what,
        bool proceedUnsynchronisedOnTimeout)
    {
        // Only the outermost entry touches the semaphore; nested entries just raise the depth.
        if (_gateDepth == 0)
        {
            bool acquired = _mainThreadIdLock.Wait(timeoutMs);
            if (!acquired && !proceedUnsynchronisedOnTimeout)
                return false;
            if (!acquired)
            {
                GpuInteropLog.Write(
                    $"[MonoGameThread] Timed out after {timeoutMs}ms waiting for " +
                    $"the _mainThreadId lock ({what}) on thread={Environment.CurrentManagedThreadId} " +
                    $"(pool={Thread.CurrentThread.IsThreadPoolThread}); " +
                    "proceeding unsynchronised — EnsureUIThread may throw.");
            }
            // This stays false after an unsynchronised entry, so ExitGate will not release a
            // semaphore this thread does not own.
            _gateSemaphoreHeld = acquired;
        }

        // The depth rises even when unsynchronised. Nested takes then skip the wait, and each
        // ExitGate has an entry to balance.
        _gateDepth++;
        return true;
    }

    private static void ExitGate()
    {
        // Each EnterGate that returned true needs exactly one ExitGate on the same thread. A
        // refused take must not exit.
        _gateDepth--;
        if (_gateDepth != 0 || !_gateSemaphoreHeld)
            return;

        // The flag is cleared before Release so the next outermost entry starts from false.
        _gateSemaphoreHeld = false;
        _mainThreadIdLock.Release();
    }

    /// <summary>
    /// Enter the gate, optionally set MonoGame's _mainThreadId to the
    /// current thread, run the action and exit the gate. A timed-out take
    /// proceeds unsynchronised.
    /// </summary>
    private static void RunUnderGate(
        Action action,
        int timeoutMs,
        string what,
        bool setMainThreadId)
    {
        // The result is ignored because, with proceedUnsynchronisedOnTimeout true, EnterGate
        // always returns true.
        EnterGate(
            timeoutMs,
            what,
            proceedUnsynchronisedOnTimeout: true);
        try
        {
            if (setMainThreadId)
            {
                // The id is not restored after the action. It stays pointed at this thread until
                // another run sets it.
                MainThreadIdField?.SetValue(null,
                    Thread.CurrentThread.ManagedThreadId);
            }

            action();
        }
        finally
        {
            // This sits in finally so a throw from the action or SetValue still drops the depth.
            ExitGate();
        }
    }

    /// <summary>
    /// Non-blocking gate hold. Entered is false when another thread holds
    /// the gate.</summary>
    public readonly struct GateHold : IDisposable
    {
        /// <summary>
        /// default(GateHold) has Entered false, so disposing it does nothing.
        /// </summary>
        internal GateHold(bool entered) => Entered = entered;

        /// <summary>Device gate was actually entered. False when the
        /// non-blocking take found the gate busy.</summary>
        public bool Entered { get; }

        /// <summary>Exit the gate hold when a take succeeded; exiting an unentered hold is a no-op.</summary>
        public void Dispose()
        {
            // ExitGate works on thread-static depth, so it must run on the thread that took the
            // hold.
            if (Entered) ExitGate();
        }
    }
}

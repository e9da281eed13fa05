using System;

namespace SelriDor.MonoGame;

internal static class CglContextGate
{
    internal enum Gate { Render, DeviceLifetime }

    // Test-only seams. Null in production, where the GetCurrentContext /
    // SetCurrentContext wrappers delegate straight to IOSurfaceInterop.
    internal static Func<IntPtr>?       ContextReaderForTests;
    internal static Action<IntPtr>?     ContextSetterForTests;

    // Run `body` with `context` made current on this thread for its duration,
    // skipping it if no context exists yet. Returns whether `body` ran.
    internal static bool Run(IntPtr context, Gate gate, string what, Action body)
    {
        var ran = false;
        void Make()
        {
            if (context == IntPtr.Zero)
            {
                GpuInteropLog.Write(
                    $"[CglGate] SKIPPING {what}: no CGL context for this renderer " +
                    "(device creation did not complete). Skipping GL work rather " +
                    "than faulting.");
                return;
            }

            // Save the current context, make ours current, verify,
            // run, restore — try/finally.
            var saved = GetCurrentContext();
            SetCurrentContext(context);
            var made = GetCurrentContext();
            if (made != context)
            {
                GpuInteropLog.Write(
                    $"[CglGate] SKIPPING {what}: CGL context not current after " +
                    $"CGLSetCurrentContext (wanted 0x{context:X}, got 0x{made:X}). " +
                    "Skipping GL work rather than faulting.");
                SetCurrentContext(saved);
                return;
            }

            ran = true;
            try { body(); }
            finally { SetCurrentContext(saved); }
        }

        // The ONE traversal for both gates, differing only in which serializer the
        // gate runs under.
        if (gate == Gate.DeviceLifetime)
            MonoGameThreadHelper.RunWithMainThreadOverride(Make);
        else
            MonoGameThreadHelper.RunWithRenderLock(Make);
        return ran;
    }

    private static IntPtr GetCurrentContext() =>
        ContextReaderForTests?.Invoke() ?? IOSurfaceInterop.CGLGetCurrentContext();

    private static void SetCurrentContext(IntPtr context)
    {
        if (ContextSetterForTests is { } setter) { setter(context); return; }
        IOSurfaceInterop.CGLSetCurrentContext(context);
    }
}

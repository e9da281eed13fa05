using System.Reflection;
using Microsoft.Xna.Framework;

namespace SelriDor.MonoGame;

/// <summary>
/// Process-wide MonoGame SDL bring-up shared by the GL renderers: SDL and its hidden GL window
/// are created once, and GraphicsDevice creation is serialised.
/// </summary>
internal static class GpuInteropMonoGameControlGL
{
    private static readonly object _sdlInitLock = new();

    // Kept for the process: its SDL window is the one MonoGame's GL contexts are created on.
    private static Game? _sdlGame;

    internal static readonly SemaphoreSlim _deviceCreationLock = new(1, 1);

    internal static Action? OnAfterSdlDeviceCreated;

    /// <summary>
    /// Initialises MonoGame's SDL and creates its hidden GL window, once per process, so that
    /// new GraphicsDevice(...) finds a GL driver.
    /// </summary>
    internal static void EnsureMonoGameSdlInitialized()
    {
        lock (_sdlInitLock)
        {
            if (_sdlGame != null)
                return;

            // Must be in place before MonoGame creates its first GL context.
            var guardStatus = SdlGlContextCreationGuard.EnsureInstalled();
            GpuInteropLog.Write($"[MonoGameSdl] SDL GL context guard: {guardStatus}");

            MonoGameThreadHelper.RunWithMainThreadOverride(() =>
            {
                var game = new Game();
                game.Window.GetType()
                    .GetMethod("CreateWindow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!
                    .Invoke(game.Window, null);
                _sdlGame = game;
            });

            GpuInteropLog.Write($"[MonoGameSdl] SDL initialised, hidden GL window 0x{_sdlGame!.Window.Handle:X} created");
        }
    }
}

using System.Reflection;

namespace SelriDor.MonoGame;

/// <summary>
/// Refuses OpenGL context creation that SDL reports as successful while returning no context.
/// </summary>
/// <remarks>
/// Native SDL can return a null object id with a success status when window creation fails.
/// MonoGame then binds that invalid id and the next GL function call faults natively.
/// </remarks>
internal static class SdlGlContextCreationGuard
{
    /// <summary>
    /// Reflection name of the nested type GL inside Sdl; "+" is the CLR separator for nested types.
    /// </summary>
    internal const string SdlGlTypeName = "Sdl+GL";
    internal const string CreateContextFieldName = "SDL_GL_CreateContext";
    private static readonly object _installLock = new();
    private static InstallStatus _status = InstallStatus.NeverAttempted;
    private static long _nullContextsRefused;

    internal static InstallStatus Status => _status;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic in 32-bit processes.
    /// </summary>
    internal static long NullContextsRefused => Interlocked.Read(ref _nullContextsRefused);

    internal static Type? FindMonoGameSdlGlType()
    {
        return typeof(Microsoft.Xna.Framework.Game).Assembly.GetType(SdlGlTypeName);
    }

    /// <summary>
    /// Installs the guard once. Returns the recorded outcome.
    /// </summary>
    public static InstallStatus EnsureInstalled()
    {
        lock (_installLock)
        {
            // Only the first call installs; every outcome, including failure, is cached and never
            // retried.
            if (_status == InstallStatus.NeverAttempted)
                _status = Install(FindMonoGameSdlGlType(), CreateContextFieldName, ReadMonoGameSdlError);

            return _status;
        }
    }

    /// <summary>
    /// Swaps <paramref name="fieldName"/> on <paramref name="owner"/> for a refusing wrapper.
    /// </summary>
    /// <remarks>Separate entry point so tests can install against a fake delegate field.</remarks>
    internal static InstallStatus Install(Type? owner, string fieldName, Func<string> readError)
    {
        var field = owner?.GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (field is null || !typeof(Delegate).IsAssignableFrom(field.FieldType))
            return InstallStatus.FieldNotFound;

        // Native signature is a one-window `function(IntPtr) -> IntPtr`. If a future SDL binding
        // changes the shape, do not guess — leave the original and say so.
        var invoke = field.FieldType.GetMethod("Invoke");
        var parameters = invoke?.GetParameters();
        if (invoke is null || invoke.ReturnType != typeof(nint)
            || parameters is null || parameters.Length != 1
            || parameters[0].ParameterType != typeof(nint))
        {
            return InstallStatus.UnexpectedSignature;
        }

        // A field still holding null has nothing to wrap, so it is reported like a missing field.
        var original = field.GetValue(null) as Delegate;
        if (original is null)
            return InstallStatus.FieldNotFound;

        // Idempotent: do not wrap our own wrapper and double-count a single refusal.
        if (original.Target is NullContextRefuser)
            return InstallStatus.Installed;

        // Binding the original delegate's own Invoke keeps calls going through that exact delegate
        // instance.
        var refuser = new NullContextRefuser(
            (Func<nint, nint>)Delegate.CreateDelegate(typeof(Func<nint, nint>), original, invoke),
            readError);

        // The replacement has the field's own delegate type, so existing callers keep working; the
        // signature check above ensures Create fits it.
        field.SetValue(null, Delegate.CreateDelegate(field.FieldType, refuser, nameof(NullContextRefuser.Create)));
        return InstallStatus.Installed;
    }

    private sealed class NullContextRefuser
    {
        private readonly Func<nint, nint> _original;
        private readonly Func<string> _readError;

        public NullContextRefuser(Func<nint, nint> original, Func<string> readError)
        {
            _original = original;
            _readError = readError;
        }

        public nint Create(nint window)
        {
            var context = _original(window);
            if (context != 0)
                return context;

            // Counted before reading the error, so a throwing error reader cannot skip the count.
            Interlocked.Increment(ref _nullContextsRefused);
            string error;
            // A failing error read must not replace the refusal with an unrelated exception.
            try { error = _readError(); }
            catch (Exception e) { error = "<SDL_GetError threw " + e.GetType().Name + ">"; }

            throw new InvalidOperationException(
                $"SDL_GL_CreateContext returned no context (window=0x{window:X}, SDL error: '{error}'). "
                + "Refusing to let MonoGame continue: its next GL call would run with no context bound, "
                + "which on macOS faults natively in glGetString (KERN_INVALID_ADDRESS at 0x3b0) "
                + "instead of throwing (tallelin-studio#1476).");
        }
    }

    /// <summary>
    /// Falls back to a placeholder when the Sdl type, its GetError method, or a string result is
    /// absent.
    /// </summary>
    private static string ReadMonoGameSdlError()
        => typeof(Microsoft.Xna.Framework.Game).Assembly.GetType("Sdl")?
               .GetMethod("GetError", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)?
               .Invoke(null, null)
               as string ?? "<SDL_GetError unavailable>";

    internal enum InstallStatus
    {
        NeverAttempted = 0,
        Installed,
        FieldNotFound,
        UnexpectedSignature,
    }
}

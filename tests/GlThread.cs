using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Tests;

/// <summary>
/// Runs GL test bodies one after another on one thread: the stand-in's CGL contexts are GLX
/// contexts, which are current on one thread at a time.
/// </summary>
static class GlThread
{
    static readonly BlockingCollection<Action> Work = new();

    static GlThread() => new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true }.Start();

    public static void Run(Action body)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }
}

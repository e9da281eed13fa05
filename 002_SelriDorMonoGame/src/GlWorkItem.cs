using System;
using System.Threading;

namespace SelriDor.MonoGame;

/// <summary>
/// One unit of MonoGame GL work bound for the GPU worker thread, together
/// with the signal set when it completes and the error it raised, if any.
/// </summary>
public sealed class GlWorkItem
{
    public Action Work { get; }
    public ManualResetEventSlim CompletionSignal { get; }
    public Exception? Error { get; set; }

    /// <summary>
    /// Both arguments are stored unchecked, so null is accepted for either.
    /// </summary>
    public GlWorkItem(Action work, ManualResetEventSlim completionSignal)
    {
        Work = work;
        CompletionSignal = completionSignal;
    }
}

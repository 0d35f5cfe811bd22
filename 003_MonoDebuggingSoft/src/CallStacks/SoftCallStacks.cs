/*
 * Wraps the soft debugger's thread and frame mirrors for the client call stack interfaces. A call
 * stack is built anew each time it is read, and its top frame is the thread's first frame wrapped
 * so it can create evaluation contexts. GetSoftFrame unwraps a client frame back to the mirror.
 */
using System.Linq;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using StackFrame = Mono.Debugger.Soft.StackFrame;

namespace Mono.Debugging.Soft.CallStacks;

public class SoftStackFrame : StackFrame<StackFrame>
{
  public SoftStackFrame(StackFrame frame) : base(frame)
  {
  }

  public override object CreateEvaluationContext(IEvaluationOptions options) => new SoftEvaluationContext(this, options);
}

public static class SoftStackFrameEx
{
  /// <summary>
  /// This is a cast, so it throws for a frame that was not made as a StackFrame&lt;StackFrame&gt;.
  /// </summary>
  public static StackFrame GetSoftFrame(this IStackFrame frame) => ((StackFrame<StackFrame>) frame).Frame;
}

/// <summary>
/// A thread of the debuggee with its call stack.
/// </summary>
public class SoftThread
{
  public SoftThread(ThreadMirror thread)
  {
    Thread = thread;
  }

  public ThreadMirror Thread { get; }
  public SoftCallStack CallStack => new SoftCallStack(Thread);
}

public class SoftCallStack
{
  private readonly ThreadMirror myThread;

  public SoftCallStack(ThreadMirror thread)
  {
    myThread = thread;
  }

  /// <summary>
  /// Fetches the thread's frames on every read and gives null when the thread has none.
  /// </summary>
  public IStackFrame TopFrame => myThread.GetFrames().FirstOrDefault() is { } frame ? new SoftStackFrame(frame) : null;
}

[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftThreadsManager
{
  public SoftThread GetThread(ThreadMirror thread) => new SoftThread(thread);
}

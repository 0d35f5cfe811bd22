using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Threading
{
  [Flags]
  public enum QueuedDebuggerTaskType
  {
    UserRequest = 1,
    RuntimeEvent = 2,
    Default = UserRequest | RuntimeEvent,

    /// <summary>
    /// While an evaluation waits for the debuggee: runtime events only.
    /// </summary>
    SuspendEvaluation = 4
  }

  /// <summary>
  /// The debugger thread's queues: user requests and runtime events, run on the main thread when it pumps.
  /// </summary>
  public interface IQueuedTasks
  {
    void QueueUserRequestToMainThread(string description, Action action);
    bool PumpQueueUntil(Func<bool> condition);
    bool PumpQueueUntil(Func<bool> condition, TimeSpan timeout, QueuedDebuggerTaskType type);
    bool IsMainThread();
  }

  public partial class QueuedTasks
  {
    /// <summary>
    /// Runs the queued tasks of the given types, runtime events first, until the condition holds (true) or the timeout passes
    /// or the lifetime ends (false).
    /// </summary>
    public bool PumpQueueUntil(Func<bool> condition, TimeSpan timeout, QueuedDebuggerTaskType type)
    {
      AssertMainThread();
      var queues = type == QueuedDebuggerTaskType.UserRequest ? new[] {myUserRequestsQueue}
        : type is QueuedDebuggerTaskType.RuntimeEvent or QueuedDebuggerTaskType.SuspendEvaluation ? new[] {myRuntimeEventsQueue}
        : new[] {myRuntimeEventsQueue, myUserRequestsQueue};
      myStopWatch.Restart();
      while (!condition())
      {
        var remaining = timeout == TimeSpan.MaxValue ? ThresholdToUseSpinWaitMS : (timeout - myStopWatch.Elapsed).TotalMilliseconds;
        if (remaining <= 0 || !myLifetime.IsAlive)
          return false;
        if (BlockingCollection<QueuedDebuggerTask>.TryTakeFromAny(queues, out var item, remaining < ThresholdToUseSpinWaitMS ? 0 : ThresholdToUseSpinWaitMS) >= 0)
          ProcessDebuggerTask(in item);
        else if (remaining < ThresholdToUseSpinWaitMS)
          Thread.SpinWait(100);
      }
      return true;
    }
  }
}

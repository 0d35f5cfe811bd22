/*
 * An `IScheduler` that sends every queued action to the main thread as a user request through
 * `IQueuedTasks`. `Run` pumps that queue until `ShouldStopPumping` reports true, and `IsActive`
 * holds only on the main thread.
 */
using System;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;

namespace Threading
{
  public partial class DebuggerDispatcher : IScheduler
  {
    private readonly Lifetime myLifetime;
    private readonly IQueuedTasks myQueuedTasks;

    public DebuggerDispatcher(Lifetime lifetime, IQueuedTasks queuedTasks)
    {
      myLifetime = lifetime;
      myQueuedTasks = queuedTasks;
    }

    public void Queue(Action action)
    {
      myQueuedTasks.QueueUserRequestToMainThread("socket event", action);
    }

    public void Run()
    {
      myQueuedTasks.PumpQueueUntil(ShouldStopPumping);
    }

    public bool IsActive => myQueuedTasks.IsMainThread();
    public bool OutOfOrderExecution { get; } = false;
  }
}

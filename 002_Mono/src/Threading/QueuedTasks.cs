/*
 * Funnels debugger work onto one main thread through two unbounded blocking queues, one for user
 * requests and one for runtime events. Other threads add work with the Queue methods or
 * `InvokeOrQueue`, and the main thread runs it with `PumpQueueUntil` or `MakeRunTimeQueueEmpty`.
 * Every task runs through `ProcessDebuggerTask`, which logs and contains exceptions. The main
 * thread is fixed at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using JetBrains.Diagnostics;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Threading;
using JetBrains.Util;
using TimeSpan = System.TimeSpan;
using Thread = System.Threading.Thread;

namespace Threading
{
  public partial class QueuedTasks : IQueuedTasks
  {
    private readonly Lifetime myLifetime;
    private readonly Thread myMainThread; 
    private readonly ILogger myLogger;

    private readonly BlockingCollection<QueuedDebuggerTask> myUserRequestsQueue;
    private readonly BlockingCollection<QueuedDebuggerTask> myRuntimeEventsQueue;

    private readonly Stopwatch myStopWatch = new Stopwatch();

    private const int ThresholdToUseSpinWaitMS = 20;

    private readonly struct QueuedDebuggerTask
    {
      public QueuedDebuggerTask(Action action, string description, QueuedDebuggerTaskType type)
      {
        Description = description;
        Action = action;
        Type = type;
      }

      public string Description { get; }
      public QueuedDebuggerTaskType Type { get; }
      public Action Action { get; }
    }


    /// <summary>
    /// Treats the constructing thread as the main thread, so this overload must be called on the
    /// thread that will pump the queues.
    /// </summary>
    public QueuedTasks(Lifetime lifetime, ILogger logger)
      : this(Thread.CurrentThread, lifetime, logger)
    {
    }

    public QueuedTasks(Thread mainThread, Lifetime lifetime, ILogger logger)
    {
      myLifetime = lifetime;
      myMainThread = mainThread;
      myLogger = logger;
      myUserRequestsQueue = new BlockingCollection<QueuedDebuggerTask>();
      myRuntimeEventsQueue = new BlockingCollection<QueuedDebuggerTask>();
    }

    public void QueueUserRequestToMainThread(string description, Action action)
    {
      var debuggerTask = new QueuedDebuggerTask(action, description, QueuedDebuggerTaskType.UserRequest);
      myUserRequestsQueue.Add(debuggerTask, myLifetime);
      myLogger.Trace()?.Log($"Added UserRequest {debuggerTask.Description}");
    }

    public void QueueRuntimeEventToMainThread(string description, Action action)
    {
      var debuggerTask = new QueuedDebuggerTask(action, description, QueuedDebuggerTaskType.RuntimeEvent);
      myRuntimeEventsQueue.Add(debuggerTask, myLifetime);
      myLogger.Trace()?.Log($"Added RuntimeEvent {debuggerTask.Description}");
    }

    /// <summary>
    /// Pumps with no timeout and the Default task type.
    /// </summary>
    public bool PumpQueueUntil(Func<bool> condition)
    {
      return PumpQueueUntil(condition, TimeSpan.MaxValue, QueuedDebuggerTaskType.Default);
    }

    /// <summary>
    /// Exceptions are logged with the current stack trace and not rethrown, so one failing action
    /// does not stop the pumping loop.
    /// </summary>
    private void ProcessDebuggerTask(in QueuedDebuggerTask item)
    {
      try
      {
        myLogger.Trace()?.Log($"{item.Type} {item.Description} action start");
        item.Action();
        myLogger.Trace()?.Log($"{item.Type} {item.Description} action finish");
      }
      catch (Exception e)
      {
        myLogger.Error(e, $"Exception on processing action {StackTraceUtil.CaptureStackTrace()}");
      }
    }

    /// <summary>
    /// Drains only runtime events. Events queued while draining are also run, since the loop
    /// continues until `TryTake` finds the queue empty. Returns true if at least one task ran.
    /// </summary>
    public bool MakeRunTimeQueueEmpty()
    {
      AssertMainThread();
      bool executed = false;
      while (myRuntimeEventsQueue.TryTake(out var item))
      {
        executed = true;
        ProcessDebuggerTask(in item);
      }


      return executed;
    }

    /// <summary>
    /// A failed check is only logged as an error, and execution continues on the wrong thread.
    /// </summary>
    public void AssertMainThread()
    {
      if (IsMainThread())
        return;
      var message = "Main thread assertions failed.";
      if (Thread.CurrentThread.Name != null)
        message += " Current thread " + Thread.CurrentThread.Name + ", but main is " + myMainThread.Name + ".";

      myLogger.Error(message);
    }

    public bool IsMainThread()
    {
      return Thread.CurrentThread.Equals(myMainThread);
    }


    /// <summary>
    /// On the main thread the action runs synchronously. Otherwise the RuntimeEvent flag is checked
    /// first, so a type carrying both flags goes to the runtime queue. A type with neither flag
    /// means the action is neither run nor queued.
    /// </summary>
    public void InvokeOrQueue(string description, Action action, QueuedDebuggerTaskType type)
    {
      if (IsMainThread())
        action();
      else if ((type & QueuedDebuggerTaskType.RuntimeEvent) != 0)
      {
        QueueRuntimeEventToMainThread(description, action);
      }
      else if ((type & QueuedDebuggerTaskType.UserRequest) != 0)
      {
        QueueUserRequestToMainThread(description, action);
      }
    }
  }
}

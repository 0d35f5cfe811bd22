// Stand-in for the IDE platform's threading: the main thread, its queue, background tasks and grouping events (JetBrains.Application.Threading, JetBrains.Threading)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Application.Threading
{
  public static class ThreadingEx
  {
    /// <summary>
    /// Runs the action on the main thread after the delay, unless the lifetime has ended by then.
    /// </summary>
    public static void QueueAt(this IThreading threading, Lifetime lifetime, string name, TimeSpan delay, Action action) =>
      Task.Delay(delay).ContinueWith(_ => threading.ExecuteOrQueue(lifetime, name, action));
  }

  public enum Scheduling
  {
    FreeThreaded,
    FairThreadPool,
    MainGuard
  }

  public interface IThreading
  {
    ITaskHost Tasks { get; }
    void AssertMainThread();
    void ExecuteOrQueue(string name, Action action);
    void ExecuteOrQueue(Lifetime lifetime, string name, Action action);
    void Queue(Lifetime lifetime, string name, Action action);
    IDispatcher Dispatcher { get; }
    JetBrains.Threading.GroupingEvent CreateGroupingEvent(Lifetime lifetime, string name, TimeSpan delay, Action action);
  }

  public interface IDispatcher
  {
    void AssertAccess();

    void Invoke(string name, Action action, JetBrains.Util.Threading.Tasks.TaskPriority priority = JetBrains.Util.Threading.Tasks.TaskPriority.Default);
  }

  [ShellComponent]
  public class ShellThreading : IThreading, IDispatcher
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(ShellThreading));
    private readonly BlockingCollection<Action> myQueue = new BlockingCollection<Action>();
    private readonly Thread myMainThread;

    public ShellThreading(Lifetime lifetime)
    {
      Tasks = new TaskHost(this);
      // The stub makes its own background thread and treats it as the main thread; in the IDE the
      // main thread is the host's UI thread, which the platform does not create this way.
      myMainThread = new Thread(Run) {Name = "Main", IsBackground = true};
      myMainThread.Start();
      lifetime.OnTermination(myQueue.CompleteAdding);
    }

    public ITaskHost Tasks { get; }

    public IDispatcher Dispatcher => this;

    public void AssertAccess() => AssertMainThread();

    public JetBrains.Threading.GroupingEvent CreateGroupingEvent(Lifetime lifetime, string name, TimeSpan delay, Action action)
    {
      var groupingEvent = new JetBrains.Threading.GroupingEvent(this, lifetime, name, delay);
      if (action != null)
        groupingEvent.Outgoing.Advise(lifetime, action);
      return groupingEvent;
    }

    /// <summary>
    /// Runs the action on the main thread and returns when it is done.
    /// </summary>
    public void Invoke(string name, Action action, JetBrains.Util.Threading.Tasks.TaskPriority priority = JetBrains.Util.Threading.Tasks.TaskPriority.Default)
    {
      if (IsMainThread || myQueue.IsAddingCompleted)
      {
        action();
        return;
      }
      Exception error = null;
      using (var done = new ManualResetEventSlim())
      {
        ExecuteOrQueue(name, () =>
        {
          try { action(); }
          catch (Exception e) { error = e; }
          finally { done.Set(); }
        });
        done.Wait();
      }
      if (error != null)
        throw error;
    }

    public bool IsMainThread => Thread.CurrentThread == myMainThread;

    public void WaitUntilIdle()
    {
      ((TaskHost) Tasks).WaitAll();
      using (var done = new ManualResetEventSlim())
      {
        ExecuteOrQueue("ShellThreading.WaitUntilIdle", done.Set);
        done.Wait(TimeSpan.FromSeconds(10));
      }
    }

    public void AssertMainThread()
    {
      if (!IsMainThread)
        throw new InvalidOperationException("Must be called on the main thread");
    }

    public void ExecuteOrQueue(string name, Action action)
    {
      if (IsMainThread)
        action();
      else if (!myQueue.IsAddingCompleted)
        myQueue.TryAdd(action);
    }

    public void ExecuteOrQueue(Lifetime lifetime, string name, Action action)
    {
      ExecuteOrQueue(name, () =>
      {
        if (lifetime.IsAlive)
          action();
      });
    }

    public void Queue(Lifetime lifetime, string name, Action action)
    {
      if (!myQueue.IsAddingCompleted)
        myQueue.TryAdd(() =>
        {
          if (lifetime.IsAlive)
            action();
        });
    }

    private void Run()
    {
      SynchronizationContext.SetSynchronizationContext(new MainThreadSynchronizationContext(this));
      foreach (var action in myQueue.GetConsumingEnumerable())
      {
        try
        {
          action();
        }
        catch (Exception e)
        {
          ourLogger.Error(e);
        }
      }
    }
  }
}

namespace JetBrains.Application.Threading
{
  /// <summary>
  /// Posts to the main thread's queue, as the IDE's main thread does.
  /// </summary>
  public class MainThreadSynchronizationContext : SynchronizationContext
  {
    private readonly IThreading myThreading;

    public MainThreadSynchronizationContext(IThreading threading)
    {
      myThreading = threading;
    }

    public override void Post(SendOrPostCallback callback, object state) => myThreading.ExecuteOrQueue("SynchronizationContext.Post", () => callback(state));

    public override void Send(SendOrPostCallback callback, object state) => myThreading.Dispatcher.Invoke("SynchronizationContext.Send", () => callback(state));
  }

  /// <summary>
  /// Runs tasks on the main thread.
  /// </summary>
  public class MainThreadTaskScheduler : TaskScheduler
  {
    private readonly IThreading myThreading;

    public MainThreadTaskScheduler(IThreading threading)
    {
      myThreading = threading;
    }

    protected override void QueueTask(Task task) => myThreading.ExecuteOrQueue("MainThreadTaskScheduler", () => TryExecuteTask(task));

    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

    protected override IEnumerable<Task> GetScheduledTasks() => Enumerable.Empty<Task>();
  }
}

namespace JetBrains.Application.Threading.Tasks
{
  public interface ITaskHost
  {
    Task Create(Lifetime lifetime, Action action);
    void Start(Task task);
    Task Queue(Lifetime lifetime, Action action, JetBrains.Util.Threading.Tasks.TaskPriority priority);
    Task StartNew(Lifetime lifetime, Scheduling scheduling, Action action);
    Task<T> StartNew<T>(Lifetime lifetime, Scheduling scheduling, Func<T> function);
    TaskScheduler GuardedMainThreadScheduler { get; }
    TaskScheduler UnguardedMainThreadScheduler { get; }
    TaskScheduler Scheduler { get; }
  }

  public class TaskHost : ITaskHost
  {
    private readonly List<Task> myStarted = new List<Task>();
    private readonly IThreading myThreading;

    public TaskHost(IThreading threading = null)
    {
      myThreading = threading;
    }

    /// <summary>
    /// Runs the action on a worker thread, or queues it to the main thread for MainGuard.
    /// </summary>
    public Task StartNew(Lifetime lifetime, Scheduling scheduling, Action action) => StartNew(lifetime, scheduling, () =>
    {
      action();
      return true;
    });

    /// <summary>
    /// Runs the function on a worker thread, or on the main thread for MainGuard; ended lifetimes cancel it.
    /// </summary>
    public Task<T> StartNew<T>(Lifetime lifetime, Scheduling scheduling, Func<T> function)
    {
      var task = Task.Factory.StartNew(function, lifetime, TaskCreationOptions.None, scheduling == Scheduling.MainGuard ? GuardedMainThreadScheduler : TaskScheduler.Default);
      if (scheduling != Scheduling.MainGuard)
        lock (myStarted)
          myStarted.Add(task);
      return task;
    }

    public TaskScheduler GuardedMainThreadScheduler => myMainThreadScheduler ??= new MainThreadTaskScheduler(myThreading);

    public TaskScheduler UnguardedMainThreadScheduler => GuardedMainThreadScheduler;

    public TaskScheduler Scheduler => TaskScheduler.Default;

    private TaskScheduler myMainThreadScheduler;

    public Task Create(Lifetime lifetime, Action action) => new Task(() =>
    {
      if (lifetime.IsAlive)
        action();
    });

    public void Start(Task task)
    {
      lock (myStarted)
        myStarted.Add(task);
      task.Start(TaskScheduler.Default);
    }

    public Task Queue(Lifetime lifetime, Action action, JetBrains.Util.Threading.Tasks.TaskPriority priority)
    {
      var task = Create(lifetime, action);
      Start(task);
      return task;
    }

    public void WaitAll()
    {
      Task[] started;
      lock (myStarted)
        started = myStarted.ToArray();
      Task.WaitAll(started, TimeSpan.FromSeconds(10));
    }
  }
}

namespace JetBrains.Util.Threading.Tasks
{
  public enum TaskPriority
  {
    Default,
    SynchronousUserAction
  }
}

namespace JetBrains.Threading
{
  using JetBrains.Application.Threading;

  public enum Rgc
  {
    Invariant
  }

  /// <summary>
  /// Fires its outgoing handlers on the main thread once no incoming event has come for the given delay.
  /// </summary>
  public class GroupingEvent
  {
    private readonly IThreading myThreading;
    private readonly Lifetime myLifetime;
    private readonly string myName;
    private readonly Timer myTimer;
    private readonly TimeSpan myDelay;

    public GroupingEvent(IThreading threading, Lifetime lifetime, string name, TimeSpan delay)
    {
      myThreading = threading;
      myLifetime = lifetime;
      myName = name;
      myDelay = delay;
      myTimer = new Timer(_ =>
      {
        lock (myTimer)
          myPending = false;
        myThreading.ExecuteOrQueue(myLifetime, myName, Outgoing.Fire);
      });
      lifetime.OnTermination(myTimer);
    }

    public JetBrains.DataFlow.SimpleSignal Outgoing { get; } = new JetBrains.DataFlow.SimpleSignal(JetBrains.Lifetimes.Lifetime.Eternal, "GroupingEvent.Outgoing");

    public void FireIncoming()
    {
      if (myLifetime.IsAlive)
        lock (myTimer)
        {
          myPending = true;
          myTimer.Change(myDelay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Starts the delay unless one runs already.
    /// </summary>
    public void FireIncomingDontProlongate()
    {
      lock (myTimer)
      {
        if (!myPending)
          FireIncoming();
      }
    }

    private bool myPending;
  }

  public class GroupingEventHost
  {
    private readonly IThreading myThreading;

    public GroupingEventHost(IThreading threading)
    {
      myThreading = threading;
    }

    public GroupingEvent CreateEvent(Lifetime lifetime, string name, TimeSpan delay) => new GroupingEvent(myThreading, lifetime, name, delay);
  }

  /// <summary>
  /// Queues additions and removals and applies them to the target collection together when the grouping event fires.
  /// </summary>
  public class GroupingEventForCollection<T>
  {
    private readonly List<Action<IList<T>>> myPending = new List<Action<IList<T>>>();
    private readonly GroupingEvent myEvent;

    public GroupingEventForCollection(Lifetime lifetime, Func<Lifetime, GroupingEvent> createEvent)
    {
      myEvent = createEvent(lifetime);
      myEvent.Outgoing.Advise(Lifetime.Eternal, Flush);
    }

    public IList<T> TargetCollection { get; set; }

    public Action AfterOutgoingEvent { get; set; }

    public void EnqueueAdd(T item) => Enqueue(target => target.Add(item));

    public void EnqueueRemoveAll(Predicate<T> match) => Enqueue(target =>
    {
      foreach (var item in target.Where(item => match(item)).ToList())
        target.Remove(item);
    });

    private void Enqueue(Action<IList<T>> change)
    {
      lock (myPending)
        myPending.Add(change);
      myEvent.FireIncoming();
    }

    private void Flush()
    {
      Action<IList<T>>[] changes;
      lock (myPending)
      {
        changes = myPending.ToArray();
        myPending.Clear();
      }
      foreach (var change in changes)
        change(TargetCollection);
      AfterOutgoingEvent?.Invoke();
    }
  }
}

namespace JetBrains.Application.Threading
{
  using JetBrains.Threading;

  public interface IShellLocks
  {
    IDictionary<Rgc, GroupingEventHost> GroupingEvents { get; }
    ITaskHost Tasks { get; }
    ReentrancyGuard ReentrancyGuard { get; }
    IDisposable UsingReadLock();
    void ExecuteOrQueueWhenNotGuarded(Lifetime lifetime, string name, Action action);
    IDispatcher Dispatcher { get; }
    JetBrains.Threading.GroupingEvent CreateGroupingEvent(Lifetime lifetime, string name, TimeSpan delay, Action action);
  }

  /// <summary>
  /// The main thread, its tasks and the code model's read lock.
  /// </summary>
  [ShellComponent]
  public class ShellLocks : IShellLocks
  {
    private readonly IThreading myThreading;

    public ShellLocks(IThreading threading)
    {
      myThreading = threading;
      GroupingEvents = new Dictionary<Rgc, GroupingEventHost> {{Rgc.Invariant, new GroupingEventHost(threading)}};
      ReentrancyGuard = new ReentrancyGuard(threading);
    }

    public IDictionary<Rgc, GroupingEventHost> GroupingEvents { get; }
    public ITaskHost Tasks => myThreading.Tasks;
    public ReentrancyGuard ReentrancyGuard { get; }

    public IDisposable UsingReadLock() => JetBrains.ReSharper.Resources.Shell.ReadLockCookie.Create();

    /// <summary>
    /// The stub runs or queues the action whether or not a guarded execution is under way, unlike
    /// the platform, which holds the action back until the reentrancy guard is free.
    /// </summary>
    public void ExecuteOrQueueWhenNotGuarded(Lifetime lifetime, string name, Action action) => myThreading.ExecuteOrQueue(lifetime, name, action);

    public IDispatcher Dispatcher => myThreading.Dispatcher;

    public JetBrains.Threading.GroupingEvent CreateGroupingEvent(Lifetime lifetime, string name, TimeSpan delay, Action action) => myThreading.CreateGroupingEvent(lifetime, name, delay, action);
  }
}

namespace JetBrains.Application.Threading
{
  using JetBrains.Threading;

  public class ReentrancyGuard
  {
    private readonly IThreading myThreading;

    public ReentrancyGuard(IThreading threading)
    {
      myThreading = threading;
    }

    /// <summary>
    /// The stub checks only that the caller is on the main thread, while the platform's guard also
    /// requires that the code runs inside a guarded execution.
    /// </summary>
    public void AssertGuarded() => myThreading.AssertMainThread();
  }
}

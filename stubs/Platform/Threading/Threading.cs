// Stand-in for the IDE platform's threading: the main thread, its queue and background tasks (JetBrains.Application.Threading)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Application.Threading
{
  public interface IThreading
  {
    ITaskHost Tasks { get; }
    void AssertMainThread();
    void ExecuteOrQueue(string name, Action action);
    void ExecuteOrQueue(Lifetime lifetime, string name, Action action);
    void Queue(Lifetime lifetime, string name, Action action);
  }

  [ShellComponent]
  public class ShellThreading : IThreading
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(ShellThreading));
    private readonly BlockingCollection<Action> myQueue = new BlockingCollection<Action>();
    private readonly Thread myMainThread;

    public ShellThreading(Lifetime lifetime)
    {
      Tasks = new TaskHost();
      myMainThread = new Thread(Run) {Name = "Main", IsBackground = true};
      myMainThread.Start();
      lifetime.OnTermination(myQueue.CompleteAdding);
    }

    public ITaskHost Tasks { get; }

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

namespace JetBrains.Application.Threading.Tasks
{
  public interface ITaskHost
  {
    Task Create(Lifetime lifetime, Action action);
    void Start(Task task);
    Task Queue(Lifetime lifetime, Action action, JetBrains.Util.Threading.Tasks.TaskPriority priority);
  }

  public class TaskHost : ITaskHost
  {
    private readonly List<Task> myStarted = new List<Task>();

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

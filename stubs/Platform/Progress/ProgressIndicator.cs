// Stand-in for the IDE platform's progress indicators and the task executor that shows them (JetBrains.Application.Progress, JetBrains.Application.UI.Progress)
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JetBrains.Application.Progress
{
  public enum TaskCancelable
  {
    Yes,
    No
  }

  public interface IProgressIndicator : IDisposable
  {
    void Start(int steps);
    void Advance(int steps);
  }

  public class NullProgressIndicator : IProgressIndicator
  {
    public static IProgressIndicator Create() => new NullProgressIndicator();

    public void Start(int steps) { }

    public void Advance(int steps) { }

    public void Dispose() { }
  }
}

namespace JetBrains.Application.UI.Progress
{
  using JetBrains.Application.Progress;

  public class ProgressIndicator : IProgressIndicator
  {
    public int Steps { get; private set; }
    public int Done { get; private set; }

    public void Start(int steps) => Steps = steps;

    public void Advance(int steps) => Done += steps;

    public void Dispose() { }
  }

  public class TaskExecutor
  {
    public List<string> Executed { get; } = new List<string>();

    /// <summary>
    /// Runs the task on a worker thread with a progress indicator and returns when it is done.
    /// </summary>
    public bool ExecuteTask(string title, TaskCancelable cancelable, Action<IProgressIndicator> task)
    {
      lock (Executed)
        Executed.Add(title);
      Task.Run(() => task(new ProgressIndicator())).Wait();
      return true;
    }
  }

  [ShellComponent]
  public class UITaskExecutor
  {
    public TaskExecutor FreeThreaded { get; } = new TaskExecutor();
  }
}

namespace JetBrains.Application.UI.Utils
{
  public class HighlightedRange
  {
    public HighlightedRange(int start, int length)
    {
      Start = start;
      Length = length;
    }

    public int Start { get; }
    public int Length { get; }
    public int Count => Length;
  }
}

namespace JetBrains.Application.UI.UIAutomation
{
  /// <summary>
  /// A view model that the UI binds to.
  /// </summary>
  public abstract class AAutomation
  {
  }
}

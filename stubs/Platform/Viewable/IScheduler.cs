// Stand-in for the IDE platform's schedulers (JetBrains.Collections.Viewable.IScheduler)
using System;

namespace JetBrains.Collections.Viewable
{
  public interface IScheduler
  {
    void Queue(Action action);
    bool IsActive { get; }
  }
}

using System.Collections.Generic;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Statistics {
  /// <summary>
  /// Counts how often profiling was asked for from each place.
  /// </summary>
  public class SessionStatistics {
    public enum RunFrom {
    }

    private readonly Dictionary<RunFrom, int> myRunIntentions = new Dictionary<RunFrom, int>();

    public void RunIntention(RunFrom runFrom) {
      lock (myRunIntentions) {
        myRunIntentions[runFrom] = myRunIntentions.TryGetValue(runFrom, out var count) ? count + 1 : 1;
      }
    }
  }
}

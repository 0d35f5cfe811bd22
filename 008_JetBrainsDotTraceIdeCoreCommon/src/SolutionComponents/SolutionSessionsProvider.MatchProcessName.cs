using System.Linq;
using JetBrains.Profiler.ProfilingSessions.Sessions;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents
{
  public partial class SolutionSessionsProvider
  {
    /// <summary>
    /// True when the session profiled a process that is an output of one of the solution's projects.
    /// </summary>
    private bool MatchProcessName(ISessionData session)
    {
      return GetProcessNames(session).Any(myProjectOutputs.Contains);
    }
  }
}

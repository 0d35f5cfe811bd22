/*
 * Pairs the launcher UI with the host UI so both travel as one value; each is marked not null.
 */
using JetBrains.Annotations;
using JetBrains.Profiler.Profile;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class UIComponents
  {
    public UIComponents([NotNull] ILauncherUI launcherUI, [NotNull] IHostUI hostUI)
    {
      LauncherUI = launcherUI;
      HostUI = hostUI;
    }

    [NotNull] public ILauncherUI LauncherUI { get; }
    [NotNull] public IHostUI HostUI { get; }
  }
}

/*
 * A launcher UI without an interface. Its private constructor leaves Instance as the only object,
 * and its progress indicator reports nowhere, whatever lifetime is given.
 */
using JetBrains.Application.Progress;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions.UI.ControlsPanel {
  public class NoUiLauncher : ILauncherUI {
    public static readonly NoUiLauncher Instance = new NoUiLauncher();

    private NoUiLauncher() {
    }

    public IProgressIndicator GetProgressor(Lifetime lifetime) {
      return NullProgressIndicator.Create();
    }
  }
}

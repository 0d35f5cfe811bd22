using JetBrains.Profiler.Profile;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions.UI {
  /// <summary>
  /// Host UI that asks nobody: every question gets its default answer.
  /// </summary>
  public class NoHostUI : IHostUI {
    public static readonly NoHostUI Instance = new NoHostUI();

    private NoHostUI() {
    }

    public bool ShowYesNo(string id, string message, bool defaultButton) {
      return defaultButton;
    }
  }
}

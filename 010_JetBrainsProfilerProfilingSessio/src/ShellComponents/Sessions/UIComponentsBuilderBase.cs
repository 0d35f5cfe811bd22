/*
 * Supplies the default UI components for sessions. Build pairs the NoUiLauncher and NoHostUI
 * instances, so this base builder creates no launcher or host UI of its own.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Environment.Helpers;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.Platform.Windows.RoboBase;
using JetBrains.Profiler.Features.Controls;
using JetBrains.Profiler.Features.ExternalProfiler;
using JetBrains.Profiler.Launcher;
using JetBrains.ProfilingInstance;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions.UI;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions.UI.ControlsPanel;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions {

  [ShellComponent]
  public class UIComponentsBuilderBase : IUIComponentsBuilder {

    /// <summary>
    /// Virtual so that a derived builder can return other components. Each call here builds a new
    /// UIComponents around the same two Instance objects.
    /// </summary>
    public virtual UIComponents Build() {
      return new UIComponents(NoUiLauncher.Instance, NoHostUI.Instance);
    }
  }
}

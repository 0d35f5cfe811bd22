/*
 * Checks host-side parts of the profiler plugin. These are the shortcuts on the action groups sent
 * to the host, the yes/no dialogs and progress indicator of the host UI, and the view toggles that
 * keep their state in per-solution settings. Solutions are opened through
 * StartProfilingTests.OpenSolution.
 */
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.Common.Ide.Core.BeControlsEx;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.Ide.Rider;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local;
using JetBrains.IDE.UI;
using JetBrains.ReSharper.Host.Platform.Icons;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.ProfilerIdePlugin
{
  [Collection(nameof(MessageBox))]
  public class HostSideTests
  {
    [Fact]
    public void TheActionsAreSentWithTheirShortcutsAndTheHostAsksThroughItsDialogs()
    {
      using var shell = new Shell(Shell.NewFolder());
      StartProfilingTests.OpenSolution(shell, out _);
      var sent = shell.Get<RiderActionGroupHost>().Sent;
      Assert.Equal(new[] {"Ctrl+Alt+Left", "Ctrl+Alt+Right", "F4"}, sent["CallTreeContextMenu"].Select(a => a.Shortcut));
      Assert.Equal("Ctrl+Alt+Left", sent["IcicleActionGroup"].Single().Shortcut);
      // Actions without a shortcut are sent with null.
      Assert.Equal(new[] {null, null, "Delete", "Ctrl+C"}, sent["RiderSnapshotListContextMenu"].Select(a => a.Shortcut));

      var ui = new RiderHostUI(shell.Threading);
      // The fake answers yes only to "Restart?". ShowYesNo returns the dialog's answer, and the
      // true argument does not turn the No for "Stop?" into a yes.
      MessageBox.YesNoAnswer = message => message == "Restart?";
      Assert.True(ui.ShowYesNo("id", "Restart?", false));
      Assert.False(ui.ShowYesNo("id", "Stop?", true));
      Assert.IsType<NullProgressIndicator>(ui.GetProgressor(shell.Lifetime));
    }

    [Fact]
    public void TheViewTogglesKeepTopMethodsInSettingsAndShowProgress()
    {
      using var shell = new Shell(Shell.NewFolder());
      StartProfilingTests.OpenSolution(shell, out var solution);
      var settings = solution.GetComponent<IRiderViewSettingsProvider>();
      var iconHost = shell.Get<IconHost>();
      // Both toggles bind to the same settings provider. After reopening, only the top-methods
      // choice survives; the flame-graph choice is back to false.
      var topMethods = RiderViewSettingsProvider.CreateTopMethodsToggle(shell.Lifetime, settings, iconHost);
      var flameGraph = RiderViewSettingsProvider.CreateFlameGraphToggle(shell.Lifetime, settings, iconHost);
      Assert.False(topMethods.IsChecked.Value);
      Assert.Equal("Methods", ((BeLabel) topMethods.Content).Icon.Icon.Name);

      topMethods.IsChecked.Value = true;
      flameGraph.IsChecked.Value = true;
      Assert.True(settings.ShowFlameGraph.Value);
      StartProfilingTests.OpenSolution(shell, out var reopened);
      Assert.True(reopened.GetComponent<IRiderViewSettingsProvider>().ShowTopMethods.Value);
      Assert.False(reopened.GetComponent<IRiderViewSettingsProvider>().ShowFlameGraph.Value);

      // The tree's progress control follows the provider: setting the provider to true switches
      // the indefinite progress on.
      var inProgress = DataProviders.Create(false);
      var tree = new BeTreeGrid().WithIndefiniteProgress(shell.Lifetime, inProgress);
      inProgress.Value = true;
      Assert.True(((BeIndefiniteProgress) tree.Progress.Value).InProgress.Value);
    }
  }
}

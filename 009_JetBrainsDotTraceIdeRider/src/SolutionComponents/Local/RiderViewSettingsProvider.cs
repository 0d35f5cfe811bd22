/*
 * Backs two Rider profiler view switches, flame graph and top methods, and builds the toolbar
 * toggle buttons for them. The constructor sets up both values. Each static factory creates a
 * labelled, iconed button and binds its checked state two-way to one of those values for the given
 * lifetime. So a click changes the value, and a change to the value updates the button.
 */
#nullable enable
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.NullSettings;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.DataStructures.resources.ToolWindow;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.RichText;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local
{
  [SolutionComponent]
  public class RiderViewSettingsProvider : IRiderViewSettingsProvider
  {
    public RiderViewSettingsProvider(Lifetime lifetime, ISettingsStore settingsStore)
    {
      // Kept only in memory, starting unchecked, so the flame graph choice is not stored in
      // settings.
      ShowFlameGraph = DataProviders.Create(false);
      IContextBoundSettingsStore store = settingsStore.BindToContextTransient(ContextRange.ApplicationWide);
      // Bound to the application-wide settings store, so the top methods choice is persisted and
      // shared across solutions rather than per solution.
      ShowTopMethods = store.GetValueController(lifetime, (RiderIntegrationViewOptions s) => s.ShowTopMethods);
    }

    public IDataController<bool> ShowFlameGraph { get; }
    public IDataController<bool> ShowTopMethods { get; }
    
    public static BeToggleButton CreateFlameGraphToggle(Lifetime lifetime,
                                                        IRiderViewSettingsProvider riderViewSettingsProvider,
                                                        IIconHost iconHostBase)
    {
      var flameGraphText = "Flame graph";
      var flameGraphButtonLabel =
        BeCreationExtensions.GetBeLabel(" " + flameGraphText + " ",
                            BeControls.GetIcon(DataStructures.resources.ToolWindow.ThemedIcons.ToolWindowThemedIcons.FlameGraph.Id, iconHostBase));
      var flameGraphButton =
        BeControls.GetToggleButton(flameGraphButtonLabel, lifetime, flameGraphText, "");
      // Two-way binding is ended by the lifetime, which should match the button's own.
      riderViewSettingsProvider.ShowFlameGraph
                               .BindTwoWayRd(lifetime, flameGraphButton.IsChecked);
      return flameGraphButton;
    }

    public static BeToggleButton CreateTopMethodsToggle(Lifetime lifetime,
                                                        IRiderViewSettingsProvider riderViewSettingsProvider,
                                                        IIconHost iconHostBase)
    {
      var topMethodsText = "Top Methods";
      var topMethodsButtonLabel =
        BeCreationExtensions.GetBeLabel(" " + topMethodsText + " ",
                            BeControls.GetIcon(DataStructures.resources.DotTraceCore.ThemedIcons.DotTraceCoreThemedIcons.Methods.Id, iconHostBase));
      var topMethodsButton =
        BeControls.GetToggleButton(topMethodsButtonLabel, lifetime, topMethodsText, "");
      riderViewSettingsProvider.ShowTopMethods
                               .BindTwoWayRd(lifetime, topMethodsButton.IsChecked);
      return topMethodsButton;
    }
  }
}

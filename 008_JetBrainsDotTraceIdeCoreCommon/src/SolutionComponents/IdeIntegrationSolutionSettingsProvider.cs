/*
 * Exposes the per-solution option for filtering snapshots by solution as a data controller. The
 * application settings are bound to the personal solution settings mount point only, so the value
 * is read and stored through that single layer. The controller is created for the component's
 * lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage.DefaultBody;
using JetBrains.Application.UI.Components;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.DataStructures.Settings;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Settings.Storages;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents
{
  [SolutionComponent]
  public class IdeIntegrationSolutionSettingsProvider : IIdeIntegrationSolutionSettingsProvider
  {
    public IdeIntegrationSolutionSettingsProvider(
      Lifetime lifetime,
      IUIApplication environment,
      SolutionSettingsStoragePersonal solutionSettings)
    {
      // Binding to this one mount point keeps the option specific to this solution and personal,
      // rather than shared or global.
      IContextBoundSettingsStore settingsStore = environment.Settings.BindToMountPoints(new ISettingsStorageMountPoint[1]
      {
        solutionSettings.MountPoint
      });
      FilterSnapshotsBySolution = settingsStore.GetValueController<IdeIntegrationViewOptions, bool>(lifetime, s => s.FilterSnapshotsBySolution);
    }

    public IDataController<bool> FilterSnapshotsBySolution { get; }
  }
}

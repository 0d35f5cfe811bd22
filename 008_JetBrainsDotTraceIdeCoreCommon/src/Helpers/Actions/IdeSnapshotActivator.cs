/*
 * Opens a profiling snapshot in the IDE. Both public Activate overloads funnel into one protected
 * Activate. That method first tries to reuse an existing instance for the path, then checks the
 * file's signature, records why the snapshot was opened, and finally hands off to the subclass to
 * build and show the snapshot container. Subclasses supply the open reason text and the container
 * building. They may also override the presentable names and the unsupported-format error.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.Util.Shell.Viewers.InstanceManager;
using JetBrains.Common.Util.Shell.ViewerHelpers;
using JetBrains.DotTrace.DalInterface.Timeline;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.Features.Remoting.Interfaces;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.DataStructures.resources;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public abstract class IdeSnapshotActivator : ISnapshotActivator
  {
    private readonly ISnapshotComponentContainerBuilder myComponentContainerBuilder;
    private readonly RemoteInstancesManager myRemoteInstancesManager;
    private readonly ISnapshotStatistics mySnapshotStatistics;

    protected IdeSnapshotActivator(
      [NotNull] RemoteInstancesManager remoteInstancesManager,
      [NotNull] ISnapshotStatistics snapshotStatistics,
      [NotNull] ISnapshotComponentContainerBuilder componentContainerBuilder)
    {
      // Each dependency is required; a null argument fails at construction rather than on the
      // first Activate.
      myRemoteInstancesManager = remoteInstancesManager ?? throw new ArgumentNullException(nameof(remoteInstancesManager));
      mySnapshotStatistics = snapshotStatistics ?? throw new ArgumentNullException(nameof(snapshotStatistics));
      myComponentContainerBuilder = componentContainerBuilder ?? throw new ArgumentNullException(nameof(componentContainerBuilder));
    }

    public void Activate(IArtefact artefact, SnapshotOpeningScenario scenario)
    {
      Activate(scenario, artefact.Path, GetPresentableName(artefact));
    }

    protected virtual string GetPresentableName(IArtefact artefact)
    {
      return artefact.ProcessName;
    }

    public void Activate(FileSystemPath path, SnapshotOpeningScenario scenario)
    {
      Activate(scenario, path, GetPresentableName(path));
    }

    protected virtual string GetPresentableName(FileSystemPath path)
    {
      // Plain paths carry no presentable name by default; subclasses may derive one.
      return null;
    }

    protected virtual void Activate(SnapshotOpeningScenario scenario, FileSystemPath path, string presentableName)
    {
      // When an existing instance already handles this path, nothing else runs: there is no format
      // check and no statistics entry.
      if (myRemoteInstancesManager.TryActivateExisting(path))
      {
        return;
      }

      if (!SnapshotIsSupported(path))
      {
        ShowErrorSnapshotIsNotSupported();
        return;
      }

      // Statistics are recorded only for supported snapshots that were not already open, and
      // before the container is built.
      ReportStatistics(path, scenario);
      
      BuildAndActivateSnapshotContainer(path, presentableName, scenario);
    }

    private void ReportStatistics(FileSystemPath path, SnapshotOpeningScenario scenario)
    {
      mySnapshotStatistics.RegisterOpenSnapshotReason(path, GetOpenReason(scenario));
    }

    protected abstract string GetOpenReason(SnapshotOpeningScenario scenario);

    private bool SnapshotIsSupported(FileSystemPath path)
    {
      return myComponentContainerBuilder.IsSnapshotSignatureSupported(path);
    }

    protected virtual void ShowErrorSnapshotIsNotSupported()
    {
      MessageBox.ShowError(UIResources.FailedToOpenSnapshot_UnsupportedFormat, DotTraceActionText.ShowSnapshotList);
    }

    protected abstract void BuildAndActivateSnapshotContainer(FileSystemPath path, string presentableName, SnapshotOpeningScenario scenario);
  }
}

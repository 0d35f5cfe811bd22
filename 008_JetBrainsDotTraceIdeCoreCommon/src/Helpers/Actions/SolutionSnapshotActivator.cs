/*
 * Opens snapshots for a solution by handing the path and presentable name to the snapshot
 * component container builder, which builds and activates the container. The base activator
 * receives the same builder together with the other services. The opening scenario only supplies
 * the open reason.
 */
using JetBrains.Common.Util.Shell.ViewerHelpers;
using JetBrains.Common.Util.Shell.Viewers.InstanceManager;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.Features.Remoting.Interfaces;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  /// <summary>
  /// Opens a snapshot as the active snapshot of the solution.
  /// </summary>
  [SolutionComponent]
  public class SolutionSnapshotActivator : IdeSnapshotActivator
  {
    private readonly ISnapshotComponentContainerBuilder myComponentContainerBuilder;

    public SolutionSnapshotActivator(RemoteInstancesManager remoteInstancesManager, ISnapshotStatistics snapshotStatistics,
      ISnapshotComponentContainerBuilder componentContainerBuilder)
      : base(remoteInstancesManager, snapshotStatistics, componentContainerBuilder)
    {
      myComponentContainerBuilder = componentContainerBuilder;
    }

    protected override string GetOpenReason(SnapshotOpeningScenario scenario)
    {
      // The reason is the scenario's own text.
      return scenario.ToString();
    }

    protected override void BuildAndActivateSnapshotContainer(FileSystemPath path, string presentableName, SnapshotOpeningScenario scenario)
    {
      // The scenario does not reach the builder; only the path and the name do.
      myComponentContainerBuilder.BuildAndActivate(path, presentableName);
    }
  }
}

/*
 * A feature's own active workspace property, with an integer priority; such trackers are
 * registered through the active workspace tracker.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace;

namespace JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface
{
  public interface IFeatureSpecificActiveWorkspaceTracker
  {
    int Priority { get; }

    IProperty<IWorkspace> ActiveWorkspace { get; }
  }
}

/*
 * Holds the active workspace property, and lets feature-specific trackers be registered for a
 * lifetime, each tracker carrying a priority and its own workspace property.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface
{
  public interface IActiveWorkspaceTracker
  {
    void RegisterFeatureSpecificTracker(
      Lifetime lifetime,
      IFeatureSpecificActiveWorkspaceTracker featureSpecificTracker);

    IProperty<IWorkspace> ActiveWorkspace { get; }
  }
}

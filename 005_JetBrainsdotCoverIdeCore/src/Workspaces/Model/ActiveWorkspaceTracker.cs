/*
 * Chooses one active workspace for the solution from the workspaces that features report. Each
 * feature tracker registers itself for a lifetime. Any change of a tracker's workspace, or its
 * unregistering, makes Update choose again. Trackers derived from the base class register
 * themselves on construction.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.Workspaces.Model
{
  /// <summary>
  /// The active workspace is that of the feature with the highest priority that has one.
  /// </summary>
  [SolutionComponent]
  internal class ActiveWorkspaceTracker : IActiveWorkspaceTracker
  {
    private readonly Lifetime myLifetime;
    private readonly List<IFeatureSpecificActiveWorkspaceTracker> myTrackers = new List<IFeatureSpecificActiveWorkspaceTracker>();

    public ActiveWorkspaceTracker(Lifetime lifetime)
    {
      myLifetime = lifetime;
      ActiveWorkspace = new Property<IWorkspace>(lifetime, "ActiveWorkspaceTracker.ActiveWorkspace");
    }

    public IProperty<IWorkspace> ActiveWorkspace { get; }

    public void RegisterFeatureSpecificTracker(Lifetime lifetime, IFeatureSpecificActiveWorkspaceTracker featureSpecificTracker)
    {
      // Removal recomputes at once, so the workspace of a departing feature cannot stay active.
      lifetime.AddBracket(() => myTrackers.Add(featureSpecificTracker), () =>
      {
        myTrackers.Remove(featureSpecificTracker);
        Update();
      });
      featureSpecificTracker.ActiveWorkspace.Change.Advise(lifetime, _ => Update());
    }

    private void Update()
    {
      // OrderByDescending is stable, so trackers with equal priority keep their registration
      // order. Trackers whose workspace is null are skipped, and the result is null when no
      // tracker has a workspace. For example, priority 10 with no workspace and priority 5 with W
      // gives W.
      ActiveWorkspace.Value = myTrackers.OrderByDescending(tracker => tracker.Priority)
        .Select(tracker => tracker.ActiveWorkspace.Value).FirstOrDefault(workspace => workspace != null);
    }
  }

  /// <summary>
  /// A feature's own active workspace, registered with the solution's tracker.
  /// </summary>
  public abstract class FeatureSpecificActiveWorkspaceTrackerBase : IFeatureSpecificActiveWorkspaceTracker
  {
    protected FeatureSpecificActiveWorkspaceTrackerBase(Lifetime lifetime, IActiveWorkspaceTracker activeWorkspaceTracker)
    {
      // Created before registering, because registration subscribes to this property's changes.
      ActiveWorkspace = new Property<IWorkspace>(lifetime, GetType().Name + ".ActiveWorkspace");
      activeWorkspaceTracker.RegisterFeatureSpecificTracker(lifetime, this);
    }

    public abstract int Priority { get; }

    public IProperty<IWorkspace> ActiveWorkspace { get; }
  }
}

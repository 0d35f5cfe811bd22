/*
 * Holds a workspace's presentation choices as observable properties that views can read and watch;
 * namespaces start unflattened and no target frameworks start excluded.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.PresentationState.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.dotCover.Interactive.Core.PresentationState.Model
{
  /// <summary>
  /// How the snapshot is shown: the namespaces flattened or not, and the target frameworks left out.
  /// </summary>
  [WorkspaceComponent]
  internal class SnapshotPresentationState : ISnapshotPresentationState
  {
    public SnapshotPresentationState(Lifetime lifetime)
    {
      FlattenNamespaces = new Property<bool>(lifetime, "SnapshotPresentationState.FlattenNamespaces", false);
      // The empty default is a shared empty array. To change the exclusion, set a new array, since
      // changing elements in place raises no change.
      ExcludedTargetFrameworks = new Property<TargetFrameworkId[]>(lifetime, "SnapshotPresentationState.ExcludedTargetFrameworks", EmptyArray<TargetFrameworkId>.Instance);
    }

    public IProperty<bool> FlattenNamespaces { get; }

    public IProperty<TargetFrameworkId[]> ExcludedTargetFrameworks { get; }
  }
}

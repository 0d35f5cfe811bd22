using JetBrains.DotTrace.DataStructures.Snapshot;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Features
{
  /// <summary>
  /// The data rules of an open snapshot's controls in the front end.
  /// </summary>
  [SnapshotComponent]
  public class SnapshotDataRulesProvider : RiderBeControlsDataRuleProvider
  {
  }
}

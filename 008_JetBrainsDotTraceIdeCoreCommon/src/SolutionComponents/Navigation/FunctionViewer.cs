/*
 * Shows a function in the currently active snapshot. It takes the active snapshot container from
 * the tracker, gets that container's call-tree commands executor and asks it to navigate to the
 * function.
 */
using JetBrains.Common.Util.Metadata;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;
using JetBrains.ProjectModel;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Navigation
{
  [SolutionComponent]
  public class FunctionViewer
  {
    private readonly IActiveSnapshotComponentTracker myActiveSnapshotTracker;

    public FunctionViewer(IActiveSnapshotComponentTracker componentTracker)
    {
      myActiveSnapshotTracker = componentTracker;
    }

    public void Show(FunctionUIDm fuid)
    {
      // Throws when no snapshot is active, or when the active one has no call-tree commands
      // executor; callers must handle both cases.
      var container = myActiveSnapshotTracker.Value ?? throw new System.Exception("No active snapshot");
      var viewerModel = container.TryGetData<ICallTreeCommandsExecutor>() ?? throw new System.Exception("No active converted snapshot");
      viewerModel.Navigate(fuid);
    }
  }
}

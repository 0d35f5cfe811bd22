/*
 * Declares a routine that works on a snapshot's container and the active coverage node ids, both
 * marked non-null, and reports its work through a caller-supplied callback that takes the data
 * context and a task.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Actions.Interface
{
  public interface IExcludeNodesAndCreateCoverageFilterRoutine
  {
    void Execute([NotNull] ILightContainer snapshotContainer, [NotNull] CoverageNodeId[] activeNodeIds, IDataContext context, Action<IDataContext, Task> showProgress);
  }
}

/*
 * Walks the solution tree with a cancellation token, calling one visitor for each solution folder
 * node and another for each project node. The change signals carry the updated nodes in event
 * args, while the removal signals carry only a string for each removed node.
 */
using System;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree;

namespace JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface
{
  public interface ISolutionStructureProvider
  {
    void TraverseSolutionTree(
      Action<SolutionFolderNode> visitSolutionFolderNode,
      Action<ProjectNode> visitProjectNode,
      CancellationToken cancellationToken);

    ISignal<SolutionNodeChangedEventArgs<SolutionFolderNode>> SolutionFolderNodeChanged { get; }

    ISignal<SolutionNodeChangedEventArgs<ProjectNode>> ProjectNodeChanged { get; }

    ISignal<string> SolutionFolderNodeRemoved { get; }

    ISignal<string> ProjectNodeRemoved { get; }
  }
}

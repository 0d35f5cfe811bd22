/*
 * Registers itself with the solution structure consumers registry for its lifetime. Its helper
 * collects every solution folder and project node from a structure provider under the shell read
 * lock. It then rebuilds the solution-based coverage tree from those lists, unless the lifetime
 * was cancelled during the walk.
 */
using JetBrains.Lifetimes;
using System;
using JetBrains.dotCover.Workspace;
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.Application.Threading;
using JetBrains.Util;
using JetBrains.dotCover.Workspace.Contract.SolutionModel;
using System.Collections.Generic;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
  [SnapshotClientModelComponent]
  internal partial class SolutionStructureConsumer : ISolutionStructureConsumer
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly ISolutionBasedCoverageTreeBuilder mySolutionBasedCoverageTreeBuilder;
    [NotNull] private readonly IShellLocks myShellLocks;

    public SolutionStructureConsumer(Lifetime lifetime, 
                                     [NotNull] ISolutionBasedCoverageTreeBuilder solutionBasedCoverageTreeBuilder,
                                     [NotNull] ISolutionStructureConsumersRegistry solutionStructureConsumersRegistry,
                                     [NotNull] IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      mySolutionBasedCoverageTreeBuilder = solutionBasedCoverageTreeBuilder ?? throw new ArgumentNullException(nameof(solutionBasedCoverageTreeBuilder));
      myShellLocks = shellLocks ?? throw new ArgumentNullException(nameof(shellLocks));

      // The registration lasts for this component's lifetime. SolutionStructureProviderRegistrar
      // reacts to it by passing in the solution's structure provider.
      solutionStructureConsumersRegistry.RegisterConsumer(lifetime, this);
    }

    private void CreateAllSolutionNodesInBackground([NotNull] ISolutionStructureProvider solutionStructureProvider,
                                                    Lifetime lifetime)
    {
      // The work runs only if the given lifetime is still alive when it starts.
      lifetime.TryExecute(() =>
                          {
                            // The token is cancelled when the lifetime terminates, which stops the
                            // traversal.
                            var cancellationToken = lifetime.ToCancellationToken();

                            var solutionFolderNodes = new List<SolutionFolderNode>();
                            var projectNodes = new List<ProjectNode>();

                            // The read lock is held over both the traversal and the rebuild, so
                            // the tree is built from one consistent solution state.
                            using (myShellLocks.UsingReadLock())
                            {
                              solutionStructureProvider.TraverseSolutionTree(solutionFolderNode => solutionFolderNodes.Add(solutionFolderNode),
                                                                             projectNode => projectNodes.Add(projectNode),
                                                                             cancellationToken);
                              // A cancelled walk may have produced partial lists, so the tree is
                              // left as it was.
                              if (cancellationToken.IsCancellationRequested)
                                return;

                              mySolutionBasedCoverageTreeBuilder.RebuildTree(solutionFolderNodes, projectNodes);
                            }
                          }, false);
    }
  }
}

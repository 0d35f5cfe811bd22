/*
 * Tracks the output assembly names of every project in the solution, keyed by project id, and
 * exposes them as a flat list. The map is built on the first read of AssemblyNames by walking the
 * solution tree under the shell read lock. Only then are handlers added that keep it current on
 * project removal and change, and that forward those events to AssemblyNamesChanged. So the signal
 * is created at construction but does not fire before the first read. A private lock guards every
 * edit and read of the map after it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model.Interface;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.dotCover.Ide.Core.TestSession.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.Filtering.Model
{
  [SolutionComponent]
  public class SolutionAssemblyNamesTracker : ISolutionAssemblyNamesTracker
  {
    /// <summary>
    /// Maps each project id to the set of assembly names that project outputs.
    /// </summary>
    [NotNull] private readonly Lazy<OneToSetMap<string, string>> myProjectIdToAssemblyNamesMap;
    /// <summary>
    /// Guards the map once it is published. The initial fill inside the factory runs before any
    /// reader can see the map.
    /// </summary>
    [NotNull] private readonly object myAssemblyNamesAccess = new object();

    public SolutionAssemblyNamesTracker(Lifetime lifetime, [NotNull] ISolutionStructureProvider solutionStructureProvider,
                                        [NotNull] IShellLocks shellLocks,
                                        [NotNull] ILogger logger)
    {
      // Created eagerly so subscribers can attach at any time, although nothing feeds it until the
      // map is built.
      AssemblyNamesChanged = new SimpleSignal(lifetime, "SolutionAssemblyNamesTracker.AssemblyNamesChanged");

      // ExecutionAndPublication runs the factory only once under concurrent first reads, so the
      // map and its event subscriptions are never created twice.
      myProjectIdToAssemblyNamesMap =
        new Lazy<OneToSetMap<string, string>>(
          () =>
          {
            using (shellLocks.UsingReadLock())
            {
              var result = new OneToSetMap<string, string>();

              logger.Verbose("Looking for assembly names in solution");
              // Solution folders are ignored; only project nodes contribute names.
              solutionStructureProvider.TraverseSolutionTree(
                EmptyAction<SolutionFolderNode>.Instance,
                projectNode =>
                {
                  foreach (var projectOutputAssembly in projectNode.OutputAssemblies)
                    result.Add(projectNode.Id, projectOutputAssembly.AssemblyName);
                },
                CancellationToken.None);
              logger.Verbose("Found {0} assembly names", result.Values.Count);

              // These handlers are added inside the factory and last for the component lifetime,
              // so they exist only once there is a map to maintain.
              solutionStructureProvider.ProjectNodeRemoved.Advise(lifetime,
                                                                  id =>
                                                                  {
                                                                    lock (myAssemblyNamesAccess)
                                                                    {
                                                                      result.RemoveKey(id);
                                                                    }
                                                                  });

              solutionStructureProvider.ProjectNodeChanged.Advise(lifetime,
                                                                  args =>
                                                                  {
                                                                    lock (myAssemblyNamesAccess)
                                                                    {
                                                                      // A change replaces the project's whole entry, so
                                                                      // assemblies the project no longer outputs are
                                                                      // dropped before the current ones are added.
                                                                      result.RemoveKey(args.Id);
                                                                      foreach (var projectOutputAssembly in args.Node.OutputAssemblies)
                                                                        result.Add(args.Node.Id, projectOutputAssembly.AssemblyName);
                                                                    }
                                                                  });

              // Removal and change events are also forwarded as AssemblyNamesChanged firings.
              solutionStructureProvider.ProjectNodeRemoved.FlowInto(lifetime, AssemblyNamesChanged);
              solutionStructureProvider.ProjectNodeChanged.FlowInto(lifetime, AssemblyNamesChanged);

              return result;
            }
          }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IEnumerable<string> AssemblyNames
    {
      get
      {
        // Forcing the lazy value first builds the map, taking the shell read lock, before the
        // private lock is entered.
        var projectIdToAssemblyNamesMap = myProjectIdToAssemblyNamesMap.Value;
        lock (myAssemblyNamesAccess)
        {
          // The names are copied under the lock, so callers iterate a snapshot that later project
          // events cannot modify.
          return projectIdToAssemblyNamesMap.Values.ToList();
        }
      }
    }

    public ISimpleSignal AssemblyNamesChanged { get; }
  }
}

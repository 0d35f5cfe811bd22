/*
 * Exposes a signal raised with event args once rebuilt assemblies have been synchronized with the
 * solution coverage snapshot.
 */
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageSnapshotAssembliesSynchronizer
  {
    ISignal<AssembliesSynchronizedEventArgs> RebuiltAssembliesSynchronized { get; }
  }
}

/*
 * Decides which unit test elements solution coverage can analyze: one element at a time as a bool,
 * or a batch of elements returned as persistent element ids.
 */
using System.Collections.Generic;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageAnalyzableElementsProvider
  {
    bool IsAnalyzableElement(IUnitTestElement element);

    IReadOnlyCollection<UnitTestPersistentElementId> GetAnalyzableElementIds(IEnumerable<IUnitTestElement> elements);
  }
}

/*
 * Two solution components for coverage of unit tests. One holds a signal that asks for the
 * coverage browser to be shown; the signal lives for the lifetime the component is built with. The
 * other picks the tests that coverage is collected for, which are the elements without children,
 * and gives each of their persistent ids once.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;

namespace JetBrains.dotCover.RiderPlugin.Backend.UnitTesting.SolutionCoverage
{
  /// <summary>
  /// Asks the front end to show the solution coverage browser.
  /// </summary>
  [SolutionComponent]
  internal class SolutionCoverageBrowserActivator : ISolutionCoverageBrowserActivator
  {
    public SolutionCoverageBrowserActivator(Lifetime lifetime)
    {
      ActivationRequested = new SimpleSignal(lifetime, "SolutionCoverageBrowserActivator.ActivationRequested");
    }

    public ISimpleSignal ActivationRequested { get; }
  }

  /// <summary>
  /// The tests that coverage is collected for: those without child elements.
  /// </summary>
  [SolutionComponent]
  internal class SolutionCoverageAnalyzableElementsProvider : ISolutionCoverageAnalyzableElementsProvider
  {
    /// <summary>
    /// An element with one or more children is skipped, so for a parent with two leaf children,
    /// only the two children count.
    /// </summary>
    public bool IsAnalyzableElement(IUnitTestElement element) => !element.Children.Any();

    /// <summary>
    /// Distinct keeps one entry when the same persistent id comes from two elements or from one
    /// element passed twice; ToList builds the result at once, not lazily.
    /// </summary>
    public IReadOnlyCollection<UnitTestPersistentElementId> GetAnalyzableElementIds(IEnumerable<IUnitTestElement> elements) =>
      elements.Where(IsAnalyzableElement).Select(element => element.Id.PersistentId).Distinct().ToList();
  }
}

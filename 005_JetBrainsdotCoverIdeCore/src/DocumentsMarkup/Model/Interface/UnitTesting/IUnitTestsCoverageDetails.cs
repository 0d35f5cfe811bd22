/*
 * Extends statement coverage details with test data: an outdated flag, counts of total, failed and
 * outdated tests, and the covering tests, each paired with its unit test session.
 */
using System.Collections.Generic;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting
{
  public interface IUnitTestsCoverageDetails : IStatementCoverageDetails
  {
    bool Outdated { get; }

    int TotalTestsCount { get; }

    int FailedTestsCount { get; }

    int OutdatedTestsCount { get; }

    IEnumerable<Pair<IUnitTestElement, IUnitTestSession>> GetCoveringTests();
  }
}

/*
 * Returns the directory that holds solution coverage data.
 */
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageDataLocationProvider
  {
    FileSystemPath GetDirectory();
  }
}

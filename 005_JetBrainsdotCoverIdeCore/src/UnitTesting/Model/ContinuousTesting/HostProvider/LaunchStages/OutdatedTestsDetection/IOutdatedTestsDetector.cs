/*
 * Provides a task that yields the ids of unit test session tests detected as outdated for a
 * launch.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.OutdatedTestsDetection
{
  internal interface IOutdatedTestsDetector
  {
    Task<IEnumerable<UnitTestSessionTestId>> GetOrCreateDetectOutdatedTestsTask();
  }
}

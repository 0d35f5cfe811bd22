/*
 * Maps raw snapshot group names to arrays of persistent unit test element ids for a given unit
 * test run.
 */
using System.Collections.Generic;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public interface IUnitTestSessionSnapshotGroupsInfoProvider
  {
    IReadOnlyDictionary<string, UnitTestPersistentElementId[]> GetRawSnapshotGroupNamesToElementIdsMap(
      IUnitTestRun run);
  }
}

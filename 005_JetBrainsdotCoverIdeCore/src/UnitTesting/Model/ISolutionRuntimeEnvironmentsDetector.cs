/*
 * Lists task runner runtime environments for the solution, taking a cancellation token, and
 * signals when that list changes.
 */
using System.Collections.Generic;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.ReSharper.UnitTestFramework.Strategy;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  internal interface ISolutionRuntimeEnvironmentsDetector
  {
    IEnumerable<TaskRunnerRuntimeEnvironment> GetRuntimeEnvironments(CancellationToken cancellationToken);

    ISimpleSignal RuntimeEnvironmentsChanged { get; }
  }
}

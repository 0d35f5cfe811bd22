/*
 * Extends the coverage task runner host controller for each run. IsApplicable checks a run;
 * PrepareForRun and CleanupAfterRun take a non-null run and return non-null tasks; Cancel takes
 * the run; and the client controller info may be null.
 */
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.HostProvider
{
  public interface ICoverageTaskRunnerHostControllerExtension
  {
    bool IsApplicable(IUnitTestRun run);

    [CanBeNull]
    ClientControllerInfo ClientControllerInfo { get; }

    [NotNull]
    Task PrepareForRun([NotNull] IUnitTestRun run);

    [NotNull]
    Task CleanupAfterRun([NotNull] IUnitTestRun run);

    void Cancel(IUnitTestRun run);
  }
}

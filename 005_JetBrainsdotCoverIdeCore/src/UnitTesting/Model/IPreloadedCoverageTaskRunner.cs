/*
 * A preloaded coverage runner that exposes its profiling instance, symbol search path and id, and
 * can be bound to a run by run id.
 */
using JetBrains.ProfilingInstance;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  public interface IPreloadedCoverageTaskRunner
  {
    IMeasureProfilingInstance ProfilingInstance { get; }

    string SymbolSearchPath { get; }

    string Id { get; }

    void BindWithRun(string runId);
  }
}

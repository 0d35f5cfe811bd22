/*
 * Exposes the solution's assembly names and a signal raised when that set changes.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.Filtering.Model
{
  public interface ISolutionAssemblyNamesTracker
  {
    IEnumerable<string> AssemblyNames { get; }

    ISimpleSignal AssemblyNamesChanged { get; }
  }
}

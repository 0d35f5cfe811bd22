/*
 * Exposes whether profiling can start, as a call and as a data provider.
 */
using JetBrains.Common.Util.DataPipes;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  public interface ICanStartProfiling
  {
    bool CanStart();
    IDataProvider<bool> CanStartProvider { get; }
  }
}

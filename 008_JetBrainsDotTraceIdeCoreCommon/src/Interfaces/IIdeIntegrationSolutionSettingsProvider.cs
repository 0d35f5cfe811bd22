/*
 * Exposes a boolean controller setting that toggles filtering snapshots by solution.
 */
using JetBrains.Common.Util.DataPipes;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  public interface IIdeIntegrationSolutionSettingsProvider
  {
    IDataController<bool> FilterSnapshotsBySolution { get; }
  }
}

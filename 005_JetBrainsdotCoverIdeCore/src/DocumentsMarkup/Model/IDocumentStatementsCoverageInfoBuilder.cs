/*
 * Builds per-statement coverage details for a file path from a coverage snapshot container,
 * asynchronously and under a lifetime; unlike the ranges builder, it takes no open document.
 */
using System.Threading.Tasks;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IDocumentStatementsCoverageInfoBuilder
  {
    Task<IStatementsCoverageDetailsCollection> BuildCoverageInfoAsync(
      Lifetime lifetime,
      FileSystemPath documentFilePath,
      ILightContainer coverageSnapshotContainer);
  }
}

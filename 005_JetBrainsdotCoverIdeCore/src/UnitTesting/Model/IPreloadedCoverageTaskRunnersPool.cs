/*
 * Asynchronously supplies a preloaded coverage task runner for a target framework and target
 * platform.
 */
using System.Threading.Tasks;
using JetBrains.Metadata.Access;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  public interface IPreloadedCoverageTaskRunnersPool
  {
    Task<IPreloadedCoverageTaskRunner> GetRunner(
      TargetFrameworkId targetFrameworkId,
      TargetPlatform targetPlatform);
  }
}

/*
 * Holds per-snapshot view state as non-null observable properties: whether namespaces are
 * flattened, and which target frameworks are excluded.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.dotCover.Interactive.Core.PresentationState.Model.Interface
{
  public interface ISnapshotPresentationState
  {
    [NotNull]
    IProperty<bool> FlattenNamespaces { get; }

    [NotNull]
    IProperty<TargetFrameworkId[]> ExcludedTargetFrameworks { get; }
  }
}

/*
 * Exposes a property that tells whether snapshot loading has finished.
 */
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface
{
  public interface ISnapshotsLoader
  {
    IProperty<bool> LoadingFinished { get; }
  }
}

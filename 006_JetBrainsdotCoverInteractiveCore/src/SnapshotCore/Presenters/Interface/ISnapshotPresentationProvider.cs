/*
 * Exposes the current snapshot presentation container as an observable property, so consumers can
 * react when it changes.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Shared.LightContainer;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.Presenters.Interface
{
  public interface ISnapshotPresentationProvider
  {
    IProperty<ILightContainer> SnapshotPresentationContainer { get; }
  }
}

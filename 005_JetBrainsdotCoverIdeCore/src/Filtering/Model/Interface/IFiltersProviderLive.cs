/*
 * Adds a change signal to the filters provider so that callers can react when filters change.
 */
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.Filtering.Model.Interface
{
  public interface IFiltersProviderLive : IFiltersProvider
  {
    ISimpleSignal FiltersChanged { get; }
  }
}

using JetBrains.Application.DataContext;
using JetBrains.ReSharper.Feature.Services.Navigation;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot
{
  /// <summary>
  /// Context search that can also run directly on a data context.
  /// </summary>
  public interface ISnapshotContextSearch : IContextSearch
  {
    void Execute(IDataContext context);
  }
}

/*
 * Snapshot-level navigation info provider that forwards each request to another
 * INavigationInfoProviderMerged obtained through an accessor. Each lookup opens a short-lived
 * lifetime, fetches the provider under it and returns that provider's call-tree navigation info
 * for the function.
 */
using JetBrains.Common.Util;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.Lifetimes;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents
{
  [SnapshotComponent]
  public class NavigationInfoProvider : INavigationInfoProviderMerged
  {
    private readonly IAccessor<INavigationInfoProviderMerged> myNavigationInfoProviderAccessor;

    public NavigationInfoProvider(
      Lifetime lifetime,
      IAccessor<INavigationInfoProviderMerged> navigationInfoProviderAccessor)
    {
      myNavigationInfoProviderAccessor = navigationInfoProviderAccessor;
    }

    public CallTreeNavigationInfo GetNavigationInfo(FunctionUIDm fuid)
    {
      // The lifetime created here ends as soon as the lambda returns, so whatever the accessor
      // ties to it is held only for this single lookup.
      return Lifetime.Using(lt =>
      {
        var navigationInfoProvider = myNavigationInfoProviderAccessor.Get(lt);
        return navigationInfoProvider.GetNavigationInfo(fuid);
      });
    }
  }
}

/*
 * Forwards the path mapping root from the provider into the consumer while this component's
 * lifetime lasts. The constructor subscribes to RootPath with ForEachValue. Each value is turned
 * into its full path string, or null when the path is null, and passed to SetPathMappingRoot.
 */
using JetBrains.Application.Env;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.dotCover.Interactive.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.PathMapping;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.DocumentsMarkup.Model
{
  [SnapshotClientModelComponent]
  internal class SnapshotPathMappingRootConsumer
  {
    public SnapshotPathMappingRootConsumer(
      Lifetime lifetime,
      IPathMappingRootProvider pathMappingRootProvider,
      IPathMappingRootConsumer pathMappingRootConsumer)
    {
      pathMappingRootProvider.RootPath.ForEachValue(lifetime,
        (lt, path) =>
        {
          // Skips forwarding once the outer lifetime has terminated, so values arriving afterwards
          // never reach the consumer.
          if (lifetime.IsAlive)
            pathMappingRootConsumer.SetPathMappingRoot(path?.FullPath);
        });
    }
  }
}

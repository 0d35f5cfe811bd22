/*
 * Supplies the custom web proxy settings on demand.
 */
using JetBrains.dotCover.Workspace.Contract.Infrastructure;

namespace JetBrains.dotCover.Interactive.Core.Infrastructure.Model.Interface
{
  public interface ICustomWebProxySettingsProvider
  {
    CustomWebProxySettings GetSettings();
  }
}

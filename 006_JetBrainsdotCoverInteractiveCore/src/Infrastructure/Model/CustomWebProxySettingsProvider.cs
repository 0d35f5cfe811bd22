/*
 * Reads the proxy from the process environment on each call: HTTPS_PROXY if it is set, otherwise
 * HTTP_PROXY, and null when neither is set.
 */
using System;
using JetBrains.Application;
using JetBrains.dotCover.Interactive.Core.Infrastructure.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;

namespace JetBrains.dotCover.Interactive.Core.Infrastructure.Model
{
  /// <summary>
  /// The proxy that this machine's environment names, if any.
  /// </summary>
  [ShellComponent]
  internal class CustomWebProxySettingsProvider : ICustomWebProxySettingsProvider
  {
    public CustomWebProxySettings GetSettings()
    {
      return new CustomWebProxySettings(Environment.GetEnvironmentVariable("HTTPS_PROXY") ?? Environment.GetEnvironmentVariable("HTTP_PROXY"));
    }
  }
}

/*
 * Enumerates the sources the configuration manager builds profiling configurations from.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  public enum ConfigurationSource
  {
    CustomApplication,
    StartupProject,
    Tests,
    Source,
    Default
  }
}

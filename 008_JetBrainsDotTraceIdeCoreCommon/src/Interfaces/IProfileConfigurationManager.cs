/*
 * Offers three entry points: prepare from a source alone, edit starting from an IDE configuration,
 * and build from a cloned configuration plus IDE settings.
 */
using JetBrains.Profiler.Configuration;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  /// <summary>
  /// Builds profiling configurations for a given source.
  /// </summary>
  public interface IProfileConfigurationManager
  {
    ProfileConfiguration PrepareProfileConfiguration(ConfigurationSource source, ShowArgumentsMode showArgumentsMode, string windowTitle);
    ProfileConfiguration EditProfileConfiguration(ConfigurationSource source, IdeProfilingConfiguration ideConfiguration, string windowTitle);
    ProfileConfiguration BuildProfileConfiguration(ConfigurationSource source, ProfileConfiguration clone, IdeProfilingConfiguration configuration);
  }
}

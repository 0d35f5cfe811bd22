using JetBrains.Profiler.Configuration;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  /// <summary>
  /// Builds profiling configurations for a given source; the parameter named tests takes any
  /// ConfigurationSource.
  /// </summary>
  public interface IProfileConfigurationManager
  {
    ProfileConfiguration PrepareProfileConfiguration(ConfigurationSource tests, ShowArgumentsMode showArgumentsMode, string windowTitle);
    ProfileConfiguration EditProfileConfiguration(ConfigurationSource tests, IdeProfilingConfiguration ideConfiguration, string windowTitle);
    ProfileConfiguration BuildProfileConfiguration(ConfigurationSource tests, ProfileConfiguration clone, IdeProfilingConfiguration configuration);
  }
}

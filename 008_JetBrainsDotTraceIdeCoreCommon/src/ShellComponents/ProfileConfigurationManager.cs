using System;
using JetBrains.Application;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Profiler.Configuration;

namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents
{
  /// <summary>
  /// Builds the profiler's configuration for what the IDE asks to profile. The IDE's front end edits
  /// configurations itself, so preparing and editing them here is not supported.
  /// </summary>
  [ShellComponent]
  public class ProfileConfigurationManager : IProfileConfigurationManager
  {
    public ProfileConfiguration PrepareProfileConfiguration(ConfigurationSource source, ShowArgumentsMode showArgumentsMode, string windowTitle)
    {
      throw new NotSupportedException("The front end prepares profile configurations");
    }

    public ProfileConfiguration EditProfileConfiguration(ConfigurationSource source, IdeProfilingConfiguration ideConfiguration, string windowTitle)
    {
      throw new NotSupportedException("The front end edits profile configurations");
    }

    /// <summary>
    /// Fills the given configuration, or a new one, with the argument to profile.
    /// </summary>
    public ProfileConfiguration BuildProfileConfiguration(ConfigurationSource source, ProfileConfiguration clone, IdeProfilingConfiguration configuration)
    {
      var result = clone ?? new ProfileConfiguration();
      result.Argument = configuration.Argument;
      return result;
    }
  }
}

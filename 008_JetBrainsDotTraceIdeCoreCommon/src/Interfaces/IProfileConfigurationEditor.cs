/*
 * Edits a profile configuration in a titled window, given a launch-allowed provider and an
 * argument display mode.
 */
using JetBrains.Common.Util.DataPipes;
using JetBrains.Profiler.Configuration;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  public interface IProfileConfigurationEditor
  {
    ProfileConfiguration EditConfiguration(ProfileConfiguration inputConfiguration, string windowTitle, IDataProvider<bool> canLaunch, ShowArgumentsMode showArgumentsMode);
  }
}

using JetBrains.Profiler.Configuration.Argument;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  /// <summary>
  /// What the IDE asks to profile: the application or process, as a profiler argument.
  /// </summary>
  public class IdeProfilingConfiguration
  {
    private IdeProfilingConfiguration(IArgument argument)
    {
      Argument = argument;
    }

    public IArgument Argument { get; }

    public static IdeProfilingConfiguration Create(IArgument argument) => new IdeProfilingConfiguration(argument);
  }
}

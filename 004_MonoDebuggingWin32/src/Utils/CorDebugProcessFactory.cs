using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.UI.Interop;
using JetBrains.Util;

namespace Mono.Debugging.Win32.Utils
{
  public static class CorDebugProcessFactory
  {
    /// <summary>
    /// Starts the program under the debugger: its quoted path and the arguments make the command line, run in the working directory
    /// with the environment variables.
    /// </summary>
    [NotNull]
    public static ICorDebugProcess CorDebugCreateProcess(Lifetime lifetime, [NotNull] ILogger logger, [NotNull] ICorDebug corDebug, [NotNull] FileSystemPath filePath,
      [NotNull] CommandLineBuilderJet arguments, [CanBeNull] FileSystemPath workingDirectory, bool redirectOutput, [NotNull] IDictionary<string, string> environment)
    {
      var commandLine = new CommandLineBuilderJet().AppendParameterWithQuoting(filePath.FullPath) + " " + arguments;
      logger.Info($"Starting {commandLine}");
      HResultsEx.AssertSucceeded(corDebug.CreateProcess(filePath.FullPath, commandLine.TrimEnd(), workingDirectory?.FullPath, environment, redirectOutput, out var process),
        $"ICorDebug.CreateProcess({filePath.FullPath})");
      lifetime.OnTermination(() => process.Terminate(0));
      return process;
    }
  }
}

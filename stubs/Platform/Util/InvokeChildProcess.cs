// Stand-in for the IDE platform's child process runner (JetBrains.Util.InvokeChildProcess)
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using JetBrains.Lifetimes;

namespace JetBrains.Util
{
  public static class InvokeChildProcess
  {
    public enum SyncAsync
    {
      Sync,
      Async
    }

    public class StartInfo
    {
      public StartInfo(FileSystemPath executable)
      {
        Executable = executable;
      }

      public FileSystemPath Executable { get; }
      public CommandLineBuilderJet Arguments { get; set; }
      public TimeSpan Timeout { get; set; } = System.Threading.Timeout.InfiniteTimeSpan;
      public PipeStreams Pipe { get; set; }
    }

    public class PipeStreams
    {
      private PipeStreams(Action<string, bool, Process> onChunk)
      {
        OnChunk = onChunk;
      }

      public Action<string, bool, Process> OnChunk { get; }

      public static PipeStreams Custom(Action<string, bool, Process> onChunk) => new PipeStreams(onChunk);
    }

    public static Task<int> InvokeCore(Lifetime lifetime, StartInfo startInfo, SyncAsync syncAsync)
    {
      var process = new Process
      {
        StartInfo = new ProcessStartInfo(startInfo.Executable.FullPath, startInfo.Arguments?.ToString() ?? "")
        {
          UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        }
      };
      var pipe = startInfo.Pipe?.OnChunk;
      process.OutputDataReceived += (_, e) => { if (e.Data != null) pipe?.Invoke(e.Data + Environment.NewLine, false, process); };
      process.ErrorDataReceived += (_, e) => { if (e.Data != null) pipe?.Invoke(e.Data + Environment.NewLine, true, process); };
      process.Start();
      process.BeginOutputReadLine();
      process.BeginErrorReadLine();
      lifetime.OnTermination(() => Kill(process));

      int Wait()
      {
        if (!process.WaitForExit(startInfo.Timeout))
          Kill(process);
        process.WaitForExit();
        return process.ExitCode;
      }

      return syncAsync == SyncAsync.Sync ? Task.FromResult(Wait()) : Task.Run(Wait);
    }

    private static void Kill(Process process)
    {
      try
      {
        if (!process.HasExited)
          process.Kill(true);
      }
      catch (InvalidOperationException)
      {
      }
    }
  }
}

// Stand-in for the profiler core's host callbacks and their event arguments (JetBrains.Profiler.Host, JetBrains.ProfilingInstance)
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Util;

namespace JetBrains.Profiler.Host
{
  public class ProfileeProcessInfo
  {
    public ProfileeProcessInfo(int processId, string executable, string commandLine)
    {
      ProcessId = processId;
      Executable = executable;
      CommandLine = commandLine;
    }

    public int ProcessId { get; }
    public string Executable { get; }
    public string CommandLine { get; }
  }

  public class AlertEventArgs
  {
  }

  public class LogDoneEventArgs
  {
  }

  public class SnapshotDoneEventArgs
  {
    public SnapshotDoneEventArgs(FileSystemPath indexFile)
    {
      IndexFile = indexFile;
    }

    public FileSystemPath IndexFile { get; }
  }

  public delegate int ExitCodeGetter();
}

namespace JetBrains.ProfilingInstance
{
  public interface IProfilerResultsHandler
  {
    void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo);
    void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo);
    void OnProfilingFinished(ExitCodeGetter exitCodeGetter);
  }

  public interface ICustomProfilingViewer { }
}

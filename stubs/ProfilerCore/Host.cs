// Stand-in for the profiler core's host callbacks and their event arguments (JetBrains.Profiler.Host, JetBrains.ProfilingInstance)
using JetBrains.Lifetimes;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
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
    void OnHostAlert(AlertEventArgs args);
    void OnCoreAlert(AlertEventArgs args, int processId, string executable);
    void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo);
    void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo);
    void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo);
    void OnProfilingFinished(ExitCodeGetter exitCodeGetter);
  }

  public interface ICustomProfilingViewer
  {
    void BeforeProfilingStarted(Lifetime profilerLifetime, IHostProfileSubscription hostProfileSubscription);
  }
}

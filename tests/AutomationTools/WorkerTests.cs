/*
 * Runs the worker assembly and ProcessInfoUtil against real Unix processes: sleep, true, and
 * copies of /bin/sleep under other names. The worker prints one tab-separated line per process
 * with id, name, command line and runtime, and the facts look for their own child processes in it.
 * Other facts read a single process's command line or runtimes and check that an exited process
 * gives null. Each child is killed in a finally block so a failed assertion leaves nothing
 * running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Platform.DebuggerAgent.Model;
using JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker;
using Xunit;

namespace Tests.AutomationTools
{
  public class WorkerTests
  {
    /// <summary>
    /// Starts the program with both streams redirected and returns its stdout once it has exited
    /// with code 0.
    /// </summary>
    private static string Run(string file, string arguments)
    {
      using var process = Process.Start(new ProcessStartInfo(file, arguments) {RedirectStandardOutput = true, RedirectStandardError = true});
      // Stderr is drained in the background so a child that fills the stderr pipe cannot block
      // while stdout is read to its end.
      process.StandardError.ReadToEndAsync();
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      Assert.Equal(0, process.ExitCode);
      return output;
    }

    [Fact]
    public void WorkerListsChildProcessesWithCommandLineAndRuntime()
    {
      // The unusual argument 37.5 makes this sleep's command line easy to tell apart from any
      // other sleep on the machine.
      using var sleep = Process.Start("sleep", "37.5");
      try
      {
        var worker = typeof(EntryPoint).Assembly.Location;
        var lines = Run("dotnet", $"exec {worker}").Split('\n');

        // The command line is expected with a trailing space, followed by a tab and an empty
        // runtime field, since sleep has no .NET runtime.
        Assert.Contains($"{sleep.Id}\tsleep\tsleep 37.5 \t", lines);
        Assert.Contains(lines, line => line.StartsWith($"{sleep.Id}\t"));
        // The worker also lists the dotnet process that runs it, and that line carries
        // GenericCoreClrRuntime.
        Assert.Contains(lines, line => line.Contains("\tdotnet\tdotnet exec " + worker + " \tGenericCoreClrRuntime"));
      }
      finally
      {
        sleep.Kill();
      }
    }

    [Fact]
    public void TheCommandLineFromPsKeepsItsArguments()
    {
      // A copy of sleep named "dotnet" shows that the arguments "30 1" survive in the command line
      // read by the macOS reader, whatever the executable is called.
      var dotnet = Path.Combine(Directory.CreateTempSubdirectory().FullName, "dotnet");
      File.Copy("/bin/sleep", dotnet);
      // The copy needs execute permission for its owner before Process.Start can launch it.
      File.SetUnixFileMode(dotnet, UnixFileMode.UserRead | UnixFileMode.UserExecute);
      using var process = Process.Start(dotnet, "30 1");
      try
      {
        Assert.Equal(dotnet + " 30 1", ((GenericProcessInfo) ProcessInfoUtil.GetMacOsProcessInfo(process, new JetBrains.Util.UserDataHolder())).CommandLine);
      }
      finally
      {
        process.Kill();
      }
    }

    [Fact]
    public void ExitedProcessGivesNoInformation()
    {
      using var process = Process.Start("true");
      process.WaitForExit();

      // "true" exits at once; after WaitForExit the reader must return null instead of throwing.
      Assert.Null(ProcessInfoUtil.GetProcessInfo(process, ProcessInfoUtil.InitUserDataHolder(), _ => new List<string>()));
    }

    [Fact]
    public void ExecutableBesideDepsJsonIsCoreClr()
    {
      var dir = Directory.CreateTempSubdirectory().FullName;
      var app = Path.Combine(dir, "app");
      File.Copy("/bin/sleep", app);
      File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserExecute);

      // Starts the copy, waits 200 ms so it is running, reads its runtimes and always kills it.
      List<ProcessRuntimeInformation> Runtimes()
      {
        using var process = Process.Start(app, "30");
        try
        {
          Thread.Sleep(200);
          return ((GenericProcessInfo) ProcessInfoUtil.GetLinuxProcessInfo(process)).Runtimes;
        }
        finally
        {
          process.Kill();
        }
      }

      // With no deps.json beside the executable no runtime is reported; writing even "{}" as
      // app.deps.json makes the same binary count as CoreCLR.
      Assert.Empty(Runtimes());
      File.WriteAllText(app + ".deps.json", "{}");
      Assert.IsType<GenericCoreClrRuntime>(Assert.Single(Runtimes()));
    }
  }
}

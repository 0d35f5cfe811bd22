/*
 * Tests how the runtime folder of a process is found and how the debugger is attached through the
 * debugger shim, on a layout with .so libraries. One test copies this machine's dotnet host and
 * runtime into a temporary root, puts a file under the shim's name beside the runtime, and starts
 * a program that sleeps forever, so that attaching gets as far as the shim itself and fails there.
 * The others check how the shim file is picked from a folder, the failure when no shim is beside
 * the runtime, attaching to the test's own process, and the timeout for a process that never loads
 * a runtime.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.Pinvoke;
using JetBrains.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Win32.VersionSupport;
using Tests.DebuggerCommon;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class CoreClrTests
  {
    /// <summary>
    /// The folder of the core library that defines object, that is, the runtime this test process
    /// runs on.
    /// </summary>
    private static readonly string ourRuntimeFolder = Path.GetDirectoryName(typeof(object).Assembly.Location);

    /// <summary>
    /// A dotnet process of a copy of this machine's dotnet, whose runtime folder holds a file named as the debugger shim, running a
    /// program that waits until it is killed.
    /// </summary>
    private static Process StartDotnetWithShim(out string runtimeFolder)
    {
      var root = Directory.CreateTempSubdirectory().FullName;
      // The folder three levels above the runtime folder is taken as the install root; the runtime
      // folder's path relative to it is reproduced inside the temporary root.
      var installed = Path.GetFullPath(Path.Combine(ourRuntimeFolder, "..", "..", ".."));
      // Copies the host folder, the runtime folder and the dotnet executable with their relative
      // paths kept, so the copied executable finds the copied runtime rather than the installed
      // one.
      foreach (var file in new[] {"host", Path.GetRelativePath(installed, ourRuntimeFolder)}.SelectMany(folder => Directory.EnumerateFiles(Path.Combine(installed, folder), "*", SearchOption.AllDirectories)).Append(Path.Combine(installed, "dotnet")))
      {
        var copy = Path.Combine(root, Path.GetRelativePath(installed, file));
        Directory.CreateDirectory(Path.GetDirectoryName(copy));
        File.Copy(file, copy);
      }
      runtimeFolder = Path.Combine(root, Path.GetRelativePath(installed, ourRuntimeFolder));
      // A runtime library is copied under the shim's file name beside the copied runtime, so the
      // locator finds a shim file in that folder.
      File.Copy(Path.Combine(runtimeFolder, "libSystem.Native.so"), Path.Combine(runtimeFolder, CoreClrDebugFiles.DbgShimLibraryName));
      var dll = Path.Combine(root, "Waiter.dll");
      var compilation = CSharpCompilation.Create("Waiter", new[] {CSharpSyntaxTree.ParseText("static class Program { static void Main() => System.Threading.Thread.Sleep(-1); }")},
        Target.References(), new CSharpCompilationOptions(OutputKind.ConsoleApplication));
      Assert.True(compilation.Emit(dll).Success);
      // The runtimeconfig asks for the framework at exactly this process's runtime version, which
      // is the version of the copied runtime folder.
      File.WriteAllText(Path.ChangeExtension(dll, ".runtimeconfig.json"),
        $"{{\"runtimeOptions\": {{\"tfm\": \"net10.0\", \"framework\": {{\"name\": \"Microsoft.NETCore.App\", \"version\": \"{Environment.Version}\"}}}}}}");
      return Process.Start(new ProcessStartInfo(Path.Combine(root, "dotnet"), dll));
    }

    private static DbgShimInterop Shim(CorDebuggee debuggee) =>
      // The stand-in does the shim's work itself; a library of the runtime's folder stands for the shim's file.
      new DbgShimInterop(debuggee.Lifetime, FileSystemPath.Parse(Path.Combine(ourRuntimeFolder, "libSystem.Native.so")));

    [Fact]
    public void AttachToADotnetProcessWhoseRuntimeFolderHoldsTheShimFailsWithTheShimsRefusal()
    {
      using var debuggee = new CorDebuggee("class C {}", "CoreClrWaits");
      using var dotnet = StartDotnetWithShim(out var runtimeFolder);
      try
      {
        var locator = debuggee.Components.Resolve<ICoreClrBinariesLocator>();
        var waiting = Stopwatch.StartNew();
        // The folder can only be found once the new process has loaded its runtime, so this polls
        // every 50 ms for up to 30 s.
        while (locator.GetCoreClrBinariesDirectoryForProcess(dotnet.Id) == null && waiting.Elapsed < TimeSpan.FromSeconds(30))
          System.Threading.Thread.Sleep(50);
        Assert.Equal(runtimeFolder, locator.GetCoreClrBinariesDirectoryForProcess(dotnet.Id).FullPath);
        // Attaching gets past finding the shim and fails when creating the debugger for the copied
        // runtime's libcoreclr.so.
        var error = Assert.Throws<DebuggerStartupException>(() => debuggee.Session.AttachToProcess(new ProcessInfo(dotnet.Id, "dotnet")));
        Assert.StartsWith("Failed to create the debugger for the runtime " + Path.Combine(runtimeFolder, "libcoreclr.so"), error.Message);
      }
      finally
      {
        // The process is killed and waited for before the root is deleted, because the running
        // process uses files in it; the root is three levels above the runtime folder.
        dotnet.Kill();
        dotnet.WaitForExit();
        Directory.Delete(Path.GetFullPath(Path.Combine(runtimeFolder, "..", "..", "..")), true);
      }
    }

    [Fact]
    public void TheShimIsTakenOnlyWhenItsFileIsInTheFolder()
    {
      var folder = FileSystemPath.Parse(Directory.CreateTempSubdirectory().FullName);
      // A folder without the file, or no folder at all, gives an empty shim path rather than an
      // error.
      Assert.True(CoreClrDebugFiles.FromShimDirectory(folder).DbgShimLibrary.IsEmpty);
      Assert.True(CoreClrDebugFiles.FromShimDirectory(null).DbgShimLibrary.IsEmpty);
      // An empty file under the shim's name is enough: the file is taken from the folder without
      // its content being read.
      File.WriteAllText(folder.Combine(CoreClrDebugFiles.DbgShimLibraryName).FullPath, "");
      Assert.Equal(folder.Combine("libdbgshim.so"), CoreClrDebugFiles.FromShimDirectory(folder).DbgShimLibrary);
    }

    [Fact]
    public void AttachFailsWhenNoShimIsBesideTheRuntime()
    {
      // This test only means something when the runtime folder has no libdbgshim.so, so that is
      // asserted first, with the reason as the message.
      Assert.False(File.Exists(Path.Combine(ourRuntimeFolder, "libdbgshim.so")), "this machine's runtime has no debugger shim");
      using var debuggee = new CorDebuggee("class C {}", "CoreClrNoShim");
      // Attaching to this very process fails at the lookup of the shim path, before any debugger
      // is created.
      var error = Assert.Throws<DebuggerStartupException>(() => debuggee.Session.AttachToProcess(new ProcessInfo(Environment.ProcessId, "self")));
      Assert.Equal($"Failed to find dbgshim path for process with pid {Environment.ProcessId}", error.Message);
    }

    [Fact]
    public async Task AttachToTheDebuggersOwnProcessHandsTheDebuggerObjectBack()
    {
      using var debuggee = new CorDebuggee("class C {}", "CoreClrSelf");
      ICorDebugProcess process = null;
      // The callback gets the created debugger and attaches it to this process; process is set
      // only if the callback runs within the 1 s timeout.
      await CoreClrDebuggerUtil.AttachDebuggerToProcess(Shim(debuggee), (uint) Environment.ProcessId, TimeSpan.FromSeconds(1),
        debugger => debugger.ICorDebug.DebugActiveProcess((uint) Environment.ProcessId, false, out process));
      Assert.NotNull(process);
    }

    [Fact]
    public void AProcessWithoutARuntimeHasNoFolderAndTheAttachTimesOut()
    {
      using var debuggee = new CorDebuggee("class C {}", "CoreClrNoRuntime");
      // sleep is a native program with no .NET runtime, so no runtime folder can be found for it.
      using var sleep = Process.Start("sleep", "30");
      try
      {
        Assert.Null(debuggee.Components.Resolve<ICoreClrBinariesLocator>().GetCoreClrBinariesDirectoryForProcess(sleep.Id));
        var waiting = Stopwatch.StartNew();
        var error = Assert.Throws<DebuggerStartupException>(() =>
          CoreClrDebuggerUtil.AttachDebuggerToProcess(Shim(debuggee), (uint) sleep.Id, TimeSpan.FromMilliseconds(300), _ => { }).Wait());
        // The wait lasts at least the 300 ms timeout, and the upper bound is wide to allow for
        // slow machines; the message gives the timeout in seconds, 0.3 s.
        Assert.InRange(waiting.ElapsedMilliseconds, 300, 10000);
        Assert.Equal($"The runtime of process {sleep.Id} was not loaded within 0.3 s", error.Message);
      }
      finally
      {
        // Otherwise sleep would keep running for its full 30 s after the test.
        sleep.Kill();
      }
    }
  }
}

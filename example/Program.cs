/*
 * A command-line driver that chooses a command by its first argument and argument count, parses
 * the remaining arguments, and passes them to static helpers of profiler, coverage and debugger
 * classes. Commands that need the component model go through RunWithStore, which builds a
 * ComponentContainer twice over the one shared SettingsStore: first to write the snapshot store
 * folder, then to run the job between two waits for shell threading to go idle. Many commands get
 * a new temporary folder as their store instead of a given one. An unknown command, or a known one
 * with the wrong argument count, prints the usage text and returns 2. The local helpers list
 * stored sessions, replay a synthetic profiling session through core events, and write one message
 * to a log file.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.Environment.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;

namespace Example
{
  public static class Program
  {
    /// <summary>
    /// Both containers that RunWithStore builds get this same instance and the same settings
    /// folder, which is how the store folder set through the first container can reach the second.
    /// </summary>
    private static readonly SettingsStore ourSettings = new SettingsStore();

    public static int Main(string[] args)
    {
      // With no arguments FirstOrDefault gives null, which no case matches, so the usage text is
      // printed. Cases are tried in order, and a known name whose when clause fails falls through
      // to default. Malformed numbers make int.Parse or bool.Parse throw, and nothing here catches
      // that, so such input ends the program with an exception rather than the usage text.
      switch (args.FirstOrDefault())
      {
        case "sessions" when args.Length == 2:
          return RunWithStore(args[1], ListSessions);
        case "profile" when args.Length >= 3:
          return RunWithStore(args[1], container => Profile(container, args.Skip(2).ToArray()));
        case "log" when args.Length == 4:
          // Base 16 conversion takes the code with or without a 0x prefix, and eight digits with
          // the top bit set wrap to a negative int: "FFFFFFFF" becomes -1.
          return Log(args[1], Convert.ToInt32(args[2], 16), args[3]);
        case "snapshots" when args.Length >= 4:
          // args[2] is the action word and every argument after it is a snapshot name.
          return RunWithStore(args[1], container => ProfilerIde.Snapshots(container, args[2], args.Skip(3).ToArray()));
        case "solution-sessions" when args.Length >= 3:
          return RunWithStore(args[1], container => ProfilerIde.SolutionSessions(container, args.Skip(2).ToArray()));
        case "filter-by-solution" when args.Length == 3:
          // Each of these commands gets a new, empty temporary folder as its store, so it starts
          // with no stored sessions; nothing here deletes the folder afterwards.
          return RunWithStore(Directory.CreateTempSubdirectory().FullName, container => ProfilerIde.FilterBySolution(container, args[1], bool.Parse(args[2])));
        case "navigate" when args.Length >= 2:
          return RunWithStore(Directory.CreateTempSubdirectory().FullName, container => ProfilerIde.Navigate(container, args[1], args.Skip(2).ToArray()));
        case "locate" when args.Length >= 2:
          return RunWithStore(Directory.CreateTempSubdirectory().FullName, container => ProfilerIde.Locate(container, args[1], args.Skip(2).ToArray()));
        case "profile-request" when args.Length >= 3:
          // With exactly three arguments, Skip(3) gives an empty array, so no program arguments or
          // environment entries are passed.
          return RunWithStore(Directory.CreateTempSubdirectory().FullName, container => ProfilerIdePlugin.ProfileRequest(container, args[1], args[2], args.Skip(3).ToArray()));
        case "unity-request" when args.Length == 3:
          return RunWithStore(Directory.CreateTempSubdirectory().FullName, container => ProfilerIdePlugin.UnityRequest(container, args[1], int.Parse(args[2])));
        case "attach-list":
          // This case has no count check, so any extra arguments are ignored.
          return RunWithStore(Directory.CreateTempSubdirectory().FullName, ProfilerIdePlugin.AttachList);
        case "attach" when args.Length == 2:
          return RunWithStore(Directory.CreateTempSubdirectory().FullName, container => ProfilerIdePlugin.Attach(container, int.Parse(args[1])));
        case "snapshot-list" when args.Length >= 3:
          return RunWithStore(args[1], container => ProfilerIdePlugin.SnapshotList(container, int.Parse(args[2]), args.Skip(3).ToArray()));
        case "actions":
          return RunWithStore(Directory.CreateTempSubdirectory().FullName, ProfilerIdePlugin.Actions);
        // The two "filters" cases differ by argument count and subcommand; "list" passes null
        // where "add-exclude" passes the filter text.
        case "filters" when args.Length == 3 && args[2] == "list":
          return Coverage.Filters(args[1], args[2], null);
        case "filters" when args.Length == 4 && args[2] == "add-exclude":
          return Coverage.Filters(args[1], args[2], args[3]);
        case "report" when args.Length == 3:
          return Coverage.Report(args[1], args[2]);
        case "ranges" when args.Length == 5:
          return CoverageIde.Ranges(args[1], int.Parse(args[2]), int.Parse(args[3]), args[4]);
        case "tooltip" when args.Length >= 3:
          // The flag is true only with exactly four arguments whose last is "changed": "tooltip 3
          // 5 x" or a fifth argument gives false.
          return CoverageIde.Tooltip(int.Parse(args[1]), int.Parse(args[2]), args.Length == 4 && args[3] == "changed");
        case "solution-filters" when args.Length == 4:
          return CoverageIde.SolutionFilters(args[1], args[2], args[3]);
        case "tree":
          // With no search argument, ElementAtOrDefault gives null instead of throwing.
          return CoverageIdePlugin.Tree(args.ElementAtOrDefault(1));
        case "filter-texts" when args.Length >= 2:
          return CoverageIdePlugin.FilterTexts(args.Skip(1).ToArray());
        case "target" when args.Length == 2:
          return DebuggerCommon.Target(args[1]);
        case "symbols" when args.Length == 4:
          return DebuggerCommon.Symbols(args[1], args[2], args[3]);
        case "mvid" when args.Length == 2:
          return DebuggerCommon.Mvid(args[1]);
        case "pathmap" when args.Length == 2:
          return DebuggerCommon.PathMapOf(args[1]);
        case "arithmetic" when args.Length >= 3:
          return Debugging.Arithmetic(args[1], args.Skip(2).ToArray());
        case "attributes" when args.Length == 3:
          return Debugging.Attributes(args[1], args[2]);
        case "nearest-path" when args.Length == 3:
          return Debugging.NearestPath(args[1], args[2]);
        case "evaluate" when args.Length >= 5:
          // Path.GetFullPath resolves a relative path against the current directory, so the helper
          // always receives an absolute path.
          return DebuggingSoft.Evaluate(Path.GetFullPath(args[1]), args[2], int.Parse(args[3]), args[4], args.Skip(5).ToArray());
        case "children" when args.Length == 3:
          return DebuggingSoft.Children(args[1], args[2]);
        case "display" when args.Length == 3:
          return DebuggingSoft.Display(Path.GetFullPath(args[1]), args[2]);
        case "return-values" when args.Length == 4:
          return DebuggingWin32.ReturnValues(Path.GetFullPath(args[1]), args[2], int.Parse(args[3]));
        case "cor-frames" when args.Length == 4:
          return DebuggingWin32.Frames(Path.GetFullPath(args[1]), args[2], int.Parse(args[3]));
        case "cor-async-frames" when args.Length == 4:
          return DebuggingWin32.AsyncFrames(Path.GetFullPath(args[1]), args[2], int.Parse(args[3]));
        case "coreclr-dir" when args.Length == 2:
          return DebuggingWin32.CoreClrDir(int.Parse(args[1]));
        case "cor-methods" when args.Length >= 2:
          return DebuggingWin32.Methods(Path.GetFullPath(args[1]), args.Skip(2).ToArray());
        case "cor-thread-name":
          return DebuggingWin32.ThreadName(args.Skip(1).ToArray());
        case "cor-breakpoints" when args.Length == 4:
          return DebuggingWin32.Breakpoints(Path.GetFullPath(args[1]), args[2], int.Parse(args[3]));
        case "cor-enc" when args.Length == 6:
          return DebuggingWin32.Enc(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]), args[3], int.Parse(args[4]), int.Parse(args[5]));
        case "cor-evaluate" when args.Length == 5:
          return DebuggingWin32.Evaluate(Path.GetFullPath(args[1]), args[2], int.Parse(args[3]), args[4]);
        case "cor-values" when args.Length == 4:
          return DebuggingWin32.Values(Path.GetFullPath(args[1]), args[2], int.Parse(args[3]));
        case "cor-call" when args.Length >= 3:
          // Every argument after the method name is parsed as an int; with none, an empty array is
          // passed.
          return DebuggingWin32.Call(Path.GetFullPath(args[1]), args[2], args.Skip(3).Select(int.Parse).ToArray());
        case "cor-string" when args.Length == 4:
          return DebuggingWin32.HeapString(args[1], int.Parse(args[2]), int.Parse(args[3]));
        case "kinds":
          // The filter compares underlying numeric values, so the kinds listed depend on the
          // enum's numbering, not its declaration order.
          foreach (var kind in Enum.GetValues<ApplicationKind>().Where(k => k < ApplicationKind.ASPWebApplication))
            Console.WriteLine($"{kind}: {ApplicationKindHelper.GetName(kind)}, icons {ApplicationKindHelper.GetIcon(kind, false)}, {ApplicationKindHelper.GetSmallIcon(kind, true)}");
          return 0;
        default:
          Console.Error.WriteLine("usage: sessions <storeFolder> | profile <storeFolder> <snapshotFile>... | log <logFile> <hresultHex> <message> | kinds\n" +
                                  "  | snapshots <storeFolder> open|export|delete|copy-path|activate <snapshotName>... | solution-sessions <storeFolder> <outputAssembly>...\n" +
                                  "  | filter-by-solution <solutionFile> true|false | navigate <Type.Member> [<Type.Member>=<file>:<offset>]... | locate <Type.Member> [<Type.Member>]...\n" +
                                  "  | profile-request standalone|core|mono|unity|iis <path> [<argument>|--env=<name>=<value>]... | unity-request <version> <editorPid>\n" +
                                  "  | attach-list | attach <pid> | snapshot-list <storeFolder> <sortColumn> [<selectedId>]... | actions\n" +
                                  "  | filters <settingsFile> list|add-exclude <module;version;class;function> | report html|json|xml|ndepend <outFile>\n" +
                                  "  | ranges <sourceFile> <offset> <removeLength> <insertText> | tooltip <covered> <uncovered> [changed]\n" +
                                  "  | solution-filters <solutionFile> <settingsFile> <module;version;class;function>\n" +
                                  "  | tree [<search>] | filter-texts <module;version;class;function>...\n" +
                                  "  | target <folder> | symbols <dll> <type> <method> | mvid <dll> | pathmap <from>=<to>\n" +
                                  "  | arithmetic <opcode> <value>... | attributes <dll> <type> | nearest-path <directory> <path>\n" +
                                  "  | evaluate <target.dll> <Type.Method> <ilOffset> <expression> [<argument>]... | children <target.dll> <type> | display <target.dll> <type>\n" +
                                  "  | return-values <target.dll> <Type.Method> <ilOffset>\n" +
                                  "  | cor-frames <target.dll> <Type.Method> <ilOffset> | cor-async-frames <target.dll> <Type.AsyncMethod> <moveNextILOffset>\n" +
                                  "  | coreclr-dir <pid> | cor-methods <dll> [<name>]... | cor-thread-name [<name>]... | cor-breakpoints <dll> <Type.Method> <ilOffset>\n" +
                                  "  | cor-enc <old.dll> <new.dll> <Type.Method> <ilOffset> <newLine>\n" +
                                  "  | cor-evaluate <target.dll> <Type.Method> <ilOffset> <expression> | cor-values <target.dll> <Type.Method> <ilOffset>\n" +
                                  "  | cor-call <target.dll> <Type.Method> [<int argument>]... | cor-string <text> <start> <length>");
          // Exit code 2 marks a usage error, separate from the 0 that the helpers shown here
          // return.
          return 2;
      }
    }

    /// <summary>
    /// Builds a new container from the components of four assemblies, tied to the given lifetime,
    /// with settings stored under a fixed folder in the system temp directory.
    /// </summary>
    private static ComponentContainer Start(Lifetime lifetime)
    {
      // The folder name is fixed, so saved settings such as the snapshot store folder persist
      // across runs and commands.
      var settingsRoot = FileSystemPath.Parse(Path.Combine(Path.GetTempPath(), "example-settings"));
      return new ComponentContainer(lifetime, new[] {typeof(IThreading).Assembly, typeof(SessionsCollection).Assembly, typeof(JetBrains.DotTrace.Ide.Core.Common.Interfaces.ISessionRemover).Assembly,
        typeof(JetBrains.DotTrace.Ide.Rider.RiderHostUI).Assembly},
        ourSettings, new AnyProductSettingsLocation(settingsRoot));
    }

    /// <summary>
    /// Returns 0 whenever the job returns; an exception from the job or from container start
    /// propagates to Main.
    /// </summary>
    private static int RunWithStore(string storeFolder, Action<ComponentContainer> job)
    {
      // This first container exists only to write the store folder setting, and its lifetime ends
      // at the end of this statement, before the working container below is started with the
      // setting already in place.
      using (var options = new LifetimeDefinition())
        Start(options.Lifetime).GetComponent<SessionStorage>().SnapshotStorageFolder.Value = FileSystemPath.Parse(storeFolder);
      using (var shell = new LifetimeDefinition())
      {
        var container = Start(shell.Lifetime);
        // Waiting here lets work queued on the shell thread during startup finish before the job
        // runs.
        container.GetComponent<ShellThreading>().WaitUntilIdle();
        job(container);
        // The second wait lets work the job queued finish before the lifetime ends and the
        // container is torn down.
        container.GetComponent<ShellThreading>().WaitUntilIdle();
      }
      return 0;
    }

    private static void ListSessions(ComponentContainer container)
    {
      var storage = container.GetComponent<SessionStorage>();
      Console.WriteLine("stores: " + string.Join(", ", storage.GetAllStorePaths()));
      foreach (var session in container.GetComponent<SessionsCollection>().Sessions)
      {
        // EndSessionTime.Value is read only for a session that is no longer started, so a running
        // session prints no end time.
        Console.WriteLine($"{session.SessionFolder.Name}: started {DateTimeUtil.DateToString(session.StartSessionTime)}, " +
                          (session.IsStarted.Value ? "running" : "finished " + DateTimeUtil.DateToString(session.EndSessionTime.Value)) +
                          $", process {session.ProcessName}, {session.Artifacts.Count} snapshot(s)");
        foreach (var artefact in session.Artifacts)
          Console.WriteLine($"  {artefact.Path.Name} {artefact.ProcessName} {artefact.CommandLine} {artefact.Annotation.Value}");
      }
    }

    /// <summary>
    /// Replays one profiling session without a real profiler: a session folder is made in the
    /// store, the controller is told the core connected, then gets one snapshot event per file in
    /// argument order, then is told profiling finished. Connection comes before the snapshots and
    /// finishing comes last.
    /// </summary>
    private static void Profile(ComponentContainer container, string[] snapshotFiles)
    {
      var threading = container.GetComponent<IThreading>();
      var errors = new ConsoleErrorsHandler();
      var folder = container.GetComponent<SessionStorage>().CreateSessionFolder(errors);
      var controller = new CoreEventsControlled(new CurrentSessionTracker(threading, folder, errors),
        new ProfileConfiguration("<Run Kind=\"StandaloneApp\" />"));
      // The subscriptions use Lifetime.Eternal, so they are never removed and print for as long as
      // the controller raises these signals.
      controller.SessionCreated.Advise(Lifetime.Eternal, s => Console.WriteLine("session created: " + s.SessionFolder));
      controller.SnapshotDone.Advise(Lifetime.Eternal, p => Console.WriteLine("snapshot: " + p.First.Path));
      controller.SessionFinished.Advise(Lifetime.Eternal, s => Console.WriteLine("session finished: " + s.SessionIndex));
      // The reported process is this program's own id with fixed names, so no real profiled
      // process is needed.
      var process = new ProfileeProcessInfo(Environment.ProcessId, "app.exe", "app.exe --run");
      // Both identity GUIDs are new on every run, so no two runs share a core identity.
      controller.OnCoreConnected(new CoreIdentity(Guid.NewGuid(), Guid.NewGuid()), process);
      foreach (var file in snapshotFiles)
        controller.OnSnapshotDone(new SnapshotDoneEventArgs(FileSystemPath.Parse(file)), process);
      // The callback given to finish the session always returns 0.
      controller.OnProfilingFinished(() => 0);
    }

    /// <summary>
    /// Unlike RunWithStore, this builds only one container and never sets a store folder.
    /// </summary>
    private static int Log(string logFile, int hResult, string message)
    {
      using (var lifetime = new LifetimeDefinition())
      {
        var container = Start(lifetime.Lifetime);
        var threading = container.GetComponent<IThreading>();
        var logKeeper = new LogKeeper();
        // Streaming to the file is tied to the lifetime, so it stops when the using block ends.
        logKeeper.StreamMessagesToFile(lifetime.Lifetime, threading, FileSystemPath.Parse(logFile));
        logKeeper.AddMessage(new MessageInfo(hResult, message));
        // The wait lets queued work such as the file write finish before the messages are printed
        // and before the lifetime ends.
        container.GetComponent<ShellThreading>().WaitUntilIdle();
        // These are printed from the keeper's in-memory list, not read back from the file.
        foreach (var info in logKeeper.Messages)
          Console.WriteLine(info.Message);
      }
      return 0;
    }

    /// <summary>
    /// Reports failures on standard error with the exception message only and does not rethrow, so
    /// a failed profile or move does not stop Profile.
    /// </summary>
    private class ConsoleErrorsHandler : ISessionErrorsHandler
    {
      public void FailedProfile(Exception e) => Console.Error.WriteLine("profiling failed: " + e.Message);
      public void MoveToStorageFailed(string originalPath) => Console.Error.WriteLine("could not move " + originalPath);
    }
  }
}

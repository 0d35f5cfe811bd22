/*
 * Sends the profiler plugin's model requests and prints the outcome. Each entry point opens a new
 * solution container, takes the host model from RiderDotTraceHost, then fires a request, starts
 * one, or reads the snapshots view. Launch results are read from ProfilerLauncher's Launched list,
 * and only the latest entry is printed. ProfileRequest builds a request from a path and arguments
 * and picks the runtime and project properties by kind. SnapshotList sorts the view, waits for its
 * items, and resolves selected ids into artefact data rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.Threading;
using JetBrains.Core;
using JetBrains.DotTrace.Ide.Rider;
using JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local;
using JetBrains.Profiler.Launcher;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace Example
{
  /// <summary>
  /// The front end's part for the profiler plugin: sends the model's requests to the opened solution and prints what the plugin sets.
  /// </summary>
  public static class ProfilerIdePlugin
  {
    public static void ProfileRequest(ComponentContainer shell, string kind, string path, string[] rest)
    {
      var host = Host(OpenSolution(shell));
      // A relative path resolves against the current directory, and WorkDir is the folder holding
      // it.
      var request = new DotTraceProfileRequest {Path = path, WorkDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))};
      request.Arguments = string.Join(" ", rest.Where(a => !a.StartsWith("--env=")));
      // Split is limited to two parts, so "--env=A=b=c" gives name A and value "b=c", while
      // "--env=A" has no p[1] and throws.
      request.EnvironmentVariables.AddRange(rest.Where(a => a.StartsWith("--env=")).Select(a => a.Substring(6).Split('=', 2)).Select(p => new EnvironmentVariable(p[0], p[1])));
      // Any other kind, "iis" included, falls back to DotNetFramework.
      var runtime = kind switch {"mono" => Runtime.Mono, "unity" => Runtime.Unity, "core" => Runtime.DotNetCore, _ => Runtime.DotNetFramework};
      if (kind == "core")
        request.ProjectProperties = new ProjectProperties {RunnableProjectKind = RunnableProjectKind.NetSdkExe, TargetFramework = "netcoreapp3.1"};
      // Only "core" and "iis" set project properties, and "iis" does so while keeping the
      // framework runtime.
      if (kind == "iis")
        request.ProjectProperties = new ProjectProperties {RunnableProjectKind = RunnableProjectKind.WindowsWebConsoleDOTNET, Url = "http://localhost:5000", RunBrowser = true};
      host.OsAndRuntime.Value = new OsAndRuntime(runtime);
      host.ProfileRequest.Fire(request);
      PrintLaunched(shell);
    }

    public static void UnityRequest(ComponentContainer shell, string version, int editorPid)
    {
      var host = Host(OpenSolution(shell));
      // The first request targets the editor process by pid, while the second has no pid and
      // passes arguments instead, and PrintLaunched shows only the last launch.
      host.UnityProfileRequest.Fire(new DotTraceUnityProfileRequest {Version = version, Pid = editorPid});
      host.UnityProfileRequest.Fire(new DotTraceUnityProfileRequest {Version = version, Arguments = "-projectPath Game"});
      PrintLaunched(shell);
    }

    public static void AttachList(ComponentContainer shell)
    {
      // Result blocks until the process list request completes.
      foreach (var core in Host(OpenSolution(shell)).UpdateProcessesListRequest.Start(Unit.Instance).Result)
        Console.WriteLine($"{core.Pid} {core.ProcessName} {core.Version} {core.User}");
    }

    public static void Attach(ComponentContainer shell, int pid)
    {
      Host(OpenSolution(shell)).AttachRequest.Fire(new DotTraceAttachRequest(pid));
      PrintLaunched(shell);
    }

    /// <summary>
    /// The snapshot list as the front end shows it, in view order by the given column; selecting ids gives the data of the snapshot actions.
    /// </summary>
    public static void SnapshotList(ComponentContainer shell, int column, string[] selectedIds)
    {
      var solution = OpenSolution(shell);
      var view = Host(solution).SnapshotsView.Value;
      // A single ascending key on the given column replaces any earlier sort.
      view.SortKeys.Value = new[] {new SortKey(column, OrderBy.Ascending)};
      var deadline = DateTime.UtcNow.AddSeconds(5);
      // Polls every 50 ms until the view holds as many items as there are artefacts across all
      // sessions, or five seconds pass.
      while (view.Items.Count < shell.GetComponent<JetBrains.Profiler.ProfilingSessions.Sessions.ISessionCollection>().Sessions.Sum(s => s.Artifacts.Count) && DateTime.UtcNow < deadline)
        System.Threading.Thread.Sleep(50);
      shell.GetComponent<ShellThreading>().WaitUntilIdle();
      Console.WriteLine($"context menu: {view.ContextMenuActionId}, filter by solution: {view.FilterBySolution.Value}");
      // ViewToModelMap lists model indices in view order, so items print as sorted.
      foreach (var item in view.ViewToModelMap.Value.Select(index => view.Items[index]))
        Console.WriteLine($"#{item.Id} {item.Date:u} {item.Application} {item.SnapshotType} {item.SizeString} {item.Icon.Name} {item.Path}");
      // The selected ids are given as the list control's data, and each rule value is cast to
      // artefacts below, which throws if it holds anything else.
      var rules = solution.GetComponent<SolutionDataRulesProvider>()
        .GetDataRules(new BeControlConstant("SnapshotsList", selectedIds.ToList()));
      foreach (var rule in rules)
        Console.WriteLine($"{rule.Constant}: {string.Join(", ", ((IEnumerable<object>) rule.Value).Select(a => ((JetBrains.Profiler.ProfilingSessions.Sessions.IArtefact) a).Path.Name))}");
    }

    public static void Actions(ComponentContainer shell)
    {
      OpenSolution(shell);
      // Prints each action group the host sent, with every action's id and shortcut.
      foreach (var group in shell.GetComponent<RiderActionGroupHost>().Sent)
        Console.WriteLine(group.Key + ": " + string.Join(", ", group.Value.Select(a => $"{a.ActionId} [{a.Shortcut}]")));
    }

    private static ComponentContainer OpenSolution(ComponentContainer shell) =>
      shell.CreateChild(shell.Lifetime, typeof(SolutionComponentAttribute), new Solution(FileSystemPath.Parse("Example.sln"), new IProject[0]));

    private static DotTraceHost Host(ComponentContainer solution) => solution.GetComponent<RiderDotTraceHost>().RdHost;

    private static void PrintLaunched(ComponentContainer shell)
    {
      var launched = shell.GetComponent<ProfilerLauncher>().Launched;
      // With no launches it prints a notice, otherwise only the most recent entry's first part as
      // XML.
      Console.WriteLine(launched.Count == 0 ? "no session started" : "launched: " + launched.Last().First.ToXmlString());
    }
  }
}

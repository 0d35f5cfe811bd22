/*
 * Builds a component container over the coverage core assemblies for tests and adds helpers on top
 * of it: a child container for a solution, a workspace bound through the solution's controller,
 * and a named workspace loaded with a fixed sample coverage tree. Everything created through the
 * shell's Lifetime hangs off one lifetime definition, and Dispose terminates it through the
 * dispatcher.
 */
using System;
using System.Linq;
using System.Reflection;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace Tests.CoverageInteractiveCore
{
  /// <summary>
  /// The IDE's shell over the coverage core, with a workspace holding a small snapshot.
  /// </summary>
  internal sealed class CoverageShell : IDisposable
  {
    /// <summary>
    /// Root lifetime of the container and of every solution and workspace created on the shell's
    /// Lifetime.
    /// </summary>
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();

    public CoverageShell(SettingsStore settings = null, params object[] hostComponents) : this(new Assembly[0], settings, hostComponents)
    {
    }

    /// <summary>
    /// The shell with further parts loaded into it.
    /// </summary>
    public CoverageShell(Assembly[] parts, SettingsStore settings, params object[] hostComponents)
    {
      Settings = settings ?? new SettingsStore();
      // The settings store goes first, then the host components in their given order, so the
      // container receives all of them as ready-made components.
      var components = new object[hostComponents.Length + 1];
      components[0] = Settings;
      hostComponents.CopyTo(components, 1);
      // The three core assemblies are always loaded, and any extra parts are appended after them.
      Container = new ComponentContainer(myLifetime.Lifetime, new[] {typeof(IThreading).Assembly, typeof(FilterScope).Assembly,
        typeof(JetBrains.dotCover.Ide.Core.Highlighting.HighlighterIds).Assembly}.Concat(parts), components);
      Threading = Container.GetComponent<ShellThreading>();
    }

    public ComponentContainer Container { get; }
    public SettingsStore Settings { get; }
    public ShellThreading Threading { get; }
    public Lifetime Lifetime => myLifetime.Lifetime;

    public T Get<T>() => Container.GetComponent<T>();

    /// <summary>
    /// The child container picks up solution components and is given the solution object; unless
    /// another lifetime is passed, it lives as long as the shell.
    /// </summary>
    public ComponentContainer OpenSolution(Solution solution, Lifetime? lifetime = null) =>
      Container.CreateChild(lifetime ?? Lifetime, typeof(SolutionComponentAttribute), solution);

    /// <summary>
    /// Module App.dll, namespace App with types Worker (Run, Stop, the auto property Name) and Helper (Help), built for two frameworks.
    /// </summary>
    public static CoverageNode SampleTree() =>
      new CoverageNode(1, CoverageNodeKind.Root, "All", 5, 12,
        new CoverageNode(2, CoverageNodeKind.Module, "App.dll", 5, 12,
          new CoverageNode(3, CoverageNodeKind.Namespace, "App", 5, 12,
            new CoverageNode(4, CoverageNodeKind.Type, "Worker", 4, 8,
              new CoverageNode(5, CoverageNodeKind.Member, "Run", 3, 4) {TargetFramework = TargetFrameworkId.Create("net8.0"), SourceFile = "/src/Worker.cs"},
              new CoverageNode(6, CoverageNodeKind.Member, "Stop", 0, 2) {TargetFramework = TargetFrameworkId.Create("net48"), SourceFile = "/src/Worker.cs"},
              new CoverageNode(7, CoverageNodeKind.Member, "Name", 1, 2) {IsAutoProperty = true, SourceFile = "/src/Generated/Worker.g.cs"}),
            new CoverageNode(8, CoverageNodeKind.Type, "Helper", 1, 4,
              new CoverageNode(9, CoverageNodeKind.Member, "Help", 1, 4) {TargetFramework = TargetFrameworkId.Create("net8.0")}))));

    /// <summary>
    /// Binds the solution's coverage workspace as the IDE does and waits until it is published.
    /// </summary>
    public async System.Threading.Tasks.Task<Workspace> BindSolutionWorkspace(ComponentContainer solution)
    {
      // The bound workspace arrives through the BoundToWorkspace signal, not as the awaited call's
      // result, so a completion source captures it.
      var controller = solution.GetComponent<JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage.ISolutionCoverageWorkspaceController>();
      var bound = new System.Threading.Tasks.TaskCompletionSource<IWorkspace>();
      // Subscribed before binding so a value published during the call isn't missed; TrySetResult
      // ignores any later value.
      controller.BoundToWorkspace.Advise(Lifetime, workspace => bound.TrySetResult(workspace));
      await controller.BindToWorkspaceAsync(Get<SolutionCoverageWorkspaceFactory>());
      // Throws a timeout if nothing is published within ten seconds; the cast expects the concrete
      // Workspace type.
      return (Workspace) await bound.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public Workspace OpenWorkspace()
    {
      // The name Sample is what the report tests find in their file names, such as Sample.json.
      var workspace = Get<WorkspacesRegistry>().CreateWorkspace(Lifetime, "Sample");
      // In the sample tree each parent's pair of numbers is the sum of its children's, e.g.
      // Worker's 4 and 8 are 3+0+1 and 4+2+2; the root's 5 of 12 shows up as 41 in the reports.
      workspace.LoadSnapshot(SampleTree());
      return workspace;
    }

    /// <summary>
    /// Ending the lifetime ends the container and everything created on it; this is done through
    /// the dispatcher's Invoke.
    /// </summary>
    public void Dispose() => Threading.Dispatcher.Invoke("CoverageShell.Dispose", myLifetime.Terminate);
  }
}

/*
 * Reports the solution's projects as project nodes, each listing the distinct output assembly
 * names across its target frameworks. TraverseSolutionTree visits the projects present when it is
 * called. When the solution is the concrete model, projects added later or removed are reported
 * through the project signals, keyed by project name.
 */
using System;
using System.Linq;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model
{
  /// <summary>
  /// The solution's projects as nodes with their output assemblies, following projects added and
  /// removed.
  /// </summary>
  [SolutionComponent]
  internal class SolutionStructureProvider : ISolutionStructureProvider
  {
    private readonly ISolution mySolution;

    public SolutionStructureProvider(Lifetime lifetime, ISolution solution)
    {
      mySolution = solution;
      SolutionFolderNodeChanged = new Signal<SolutionNodeChangedEventArgs<SolutionFolderNode>>(lifetime, "SolutionStructureProvider.SolutionFolderNodeChanged");
      ProjectNodeChanged = new Signal<SolutionNodeChangedEventArgs<ProjectNode>>(lifetime, "SolutionStructureProvider.ProjectNodeChanged");
      SolutionFolderNodeRemoved = new Signal<string>(lifetime, "SolutionStructureProvider.SolutionFolderNodeRemoved");
      ProjectNodeRemoved = new Signal<string>(lifetime, "SolutionStructureProvider.ProjectNodeRemoved");
      // The add and remove notifications are available only on the concrete Solution model. Any
      // other ISolution gets no change signals from here.
      if (solution is Solution model)
      {
        model.ProjectAdded.Advise(lifetime, project => ProjectNodeChanged.Fire(new SolutionNodeChangedEventArgs<ProjectNode>(project.Name, CreateNode(project))));
        model.ProjectRemoved.Advise(lifetime, project => ProjectNodeRemoved.Fire(project.Name));
      }
    }

    public void TraverseSolutionTree(Action<SolutionFolderNode> visitSolutionFolderNode, Action<ProjectNode> visitProjectNode, CancellationToken cancellationToken)
    {
      // ToList takes a copy of the project list before visiting starts. Cancellation is checked
      // before each project, so a cancel just stops the traversal at the next project.
      foreach (var project in mySolution.GetAllProjects().ToList())
      {
        if (cancellationToken.IsCancellationRequested)
          return;
        visitProjectNode(CreateNode(project));
      }
    }

    public ISignal<SolutionNodeChangedEventArgs<SolutionFolderNode>> SolutionFolderNodeChanged { get; }
    public ISignal<SolutionNodeChangedEventArgs<ProjectNode>> ProjectNodeChanged { get; }
    public ISignal<string> SolutionFolderNodeRemoved { get; }
    public ISignal<string> ProjectNodeRemoved { get; }

    /// <summary>
    /// The project name is used for both of the first two node arguments. DefaultIfEmpty(null)
    /// makes a project without target frameworks still ask once for an output name, with a null
    /// framework. Frameworks that share an output name collapse into one entry. Example: two
    /// frameworks that both build App give a single App assembly.
    /// </summary>
    private static ProjectNode CreateNode(IProject project) =>
      new ProjectNode(project.Name, project.Name, null,
        project.TargetFrameworkIds.DefaultIfEmpty(null).Select(project.GetOutputAssemblyName).Distinct().Select(name => new ProjectOutputAssembly(name)).ToArray());
  }
}

// Stand-in for the coverage engine: workspaces with their containers, a loaded snapshot's coverage tree, filter configurators, report builders and filter providers (JetBrains.dotCover.Workspace, JetBrains.dotCover.ClientCore.*)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using JetBrains.Application;
using JetBrains.Application.Catalogs;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.PathMapping;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.dotCover.Workspace.Contract.Filtering.TargetFrameworkFilter;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.Reporting;
using JetBrains.Lifetimes;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.dotCover.Workspace
{
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class WorkspaceComponentAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class SnapshotClientModelComponentAttribute : Attribute { }

  public class WorkspaceId : IEquatable<WorkspaceId>
  {
    public WorkspaceId(Guid value)
    {
      Value = value;
    }

    public Guid Value { get; }

    public bool Equals(WorkspaceId other) => other is not null && Value == other.Value;

    public override bool Equals(object obj) => Equals(obj as WorkspaceId);

    public override int GetHashCode() => Value.GetHashCode();

    public static bool operator ==(WorkspaceId a, WorkspaceId b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(WorkspaceId a, WorkspaceId b) => !(a == b);

    public override string ToString() => Value.ToString();
  }

  public interface IWorkspace
  {
    Lifetime Lifetime { get; }
    ILightContainer WorkspaceContainer { get; }
    IProperty<ILightContainer> SnapshotContainer { get; }
    T GetComponent<T>() where T : class;
  }

  /// <summary>
  /// A coverage workspace: its components, and those of the snapshot loaded into it, which replace the previous snapshot's.
  /// </summary>
  public class Workspace : IWorkspace
  {
    private readonly ComponentContainer myContainer;
    private LifetimeDefinition mySnapshotLifetime;

    public Workspace(Lifetime lifetime, ComponentContainer shell, string name, params object[] contextComponents)
    {
      Lifetime = lifetime;
      myContainer = new ComponentContainer(lifetime, "Workspace " + name);
      myContainer.ChainTo(shell);
      myContainer.Register(this);
      foreach (var component in contextComponents)
        myContainer.Register(component);
      myContainer.Register(new WorkspaceId(Guid.NewGuid()));
      myContainer.Register(new WorkspacePresentableNameManager(name));
      myContainer.RegisterCatalog<WorkspaceComponentAttribute>(shell.GetComponent<IPartCatalogSet>());
      myContainer.Compose();
      WorkspaceContainer = new ShellBasedContainer(myContainer);
      SnapshotContainer = new Property<ILightContainer>(lifetime, "Workspace.SnapshotContainer", null);
    }

    public Lifetime Lifetime { get; }
    public ILightContainer WorkspaceContainer { get; }
    public IProperty<ILightContainer> SnapshotContainer { get; }

    public T GetComponent<T>() where T : class => WorkspaceContainer.GetComponent<T>();

    /// <summary>
    /// Loads a snapshot given as its coverage tree.
    /// </summary>
    public ILightContainer LoadSnapshot(CoverageNode root)
    {
      mySnapshotLifetime?.Terminate();
      mySnapshotLifetime = Lifetime.CreateNested();
      var container = new ComponentContainer(mySnapshotLifetime.Lifetime, "Snapshot");
      container.ChainTo(myContainer);
      container.Register(root);
      container.RegisterCatalog<SnapshotClientModelComponentAttribute>(myContainer.GetComponent<IPartCatalogSet>());
      container.Compose();
      return SnapshotContainer.Value = new ShellBasedContainer(container);
    }
  }
}

namespace JetBrains.dotCover.ClientCore.Workspaces.Model.Interface
{
  using JetBrains.dotCover.Workspace;

  public interface IWorkspacesRegistry
  {
    ListEvents<IWorkspace> Workspaces { get; }
  }

  /// <summary>
  /// The open workspaces, each until its lifetime ends.
  /// </summary>
  [ShellComponent]
  public class WorkspacesRegistry : IWorkspacesRegistry
  {
    private readonly ComponentContainer myShell;

    public WorkspacesRegistry(Lifetime lifetime, ComponentContainer shell)
    {
      myShell = shell;
      Workspaces = new ListEvents<IWorkspace>(lifetime, "WorkspacesRegistry.Workspaces");
    }

    public ListEvents<IWorkspace> Workspaces { get; }

    public Workspace CreateWorkspace(Lifetime lifetime, string name, params object[] contextComponents)
    {
      var workspace = new Workspace(lifetime, myShell, name, contextComponents.Length == 0 ? new object[] {new WorkspaceContext(false)} : contextComponents);
      lifetime.AddBracket(() => Workspaces.Add(workspace), () => Workspaces.Remove(workspace));
      return workspace;
    }
  }

  public interface IWorkspaceSignalReceiver
  {
    void Receive(Action handler);
  }

  /// <summary>
  /// Takes the workspace's signals to the main thread.
  /// </summary>
  [WorkspaceComponent]
  public class WorkspaceSignalReceiver : IWorkspaceSignalReceiver
  {
    private readonly IThreading myThreading;
    private readonly Lifetime myLifetime;

    public WorkspaceSignalReceiver(Lifetime lifetime, IThreading threading)
    {
      myLifetime = lifetime;
      myThreading = threading;
    }

    public void Receive(Action handler) => myThreading.ExecuteOrQueue(myLifetime, "WorkspaceSignal", handler);
  }

  public class WorkspaceSignal
  {
    private readonly Signal<bool> mySignal = new Signal<bool>("WorkspaceSignal");

    public void Advise(Lifetime lifetime, IWorkspaceSignalReceiver receiver, Action handler) =>
      mySignal.Advise(lifetime, _ => receiver.Receive(handler));

    public void Fire() => mySignal.Fire(true);
  }

  public interface ICoverageTreeStructureProvider
  {
    WorkspaceSignal GetStructureChangedSignalId();
    CoverageNode Root { get; }
    CoverageNode GetNode(CoverageNodeId id);
  }

  public interface IWorkspacePresentableNameManager
  {
    string GetPresentableName();
  }

  public class WorkspacePresentableNameManager : IWorkspacePresentableNameManager
  {
    private readonly string myName;

    public WorkspacePresentableNameManager(string name)
    {
      myName = name;
    }

    public string GetPresentableName() => myName;
  }

  public interface IWorkspaceProgressTracker
  {
    ProgressId CreateProgressId(Lifetime lifetime, IProgressIndicator progress);
  }

  [WorkspaceComponent]
  public class WorkspaceProgressTracker : IWorkspaceProgressTracker
  {
    public ProgressId CreateProgressId(Lifetime lifetime, IProgressIndicator progress) => new ProgressId(progress);
  }
}

namespace JetBrains.dotCover.ClientCore.Filtering.Model.Interface
{
  public interface ISystemModuleFiltersProvider
  {
    IEnumerable<string> GetExcludeModuleMasks();
  }

  [ShellComponent]
  public class SystemModuleFiltersProvider : ISystemModuleFiltersProvider
  {
    public IEnumerable<string> GetExcludeModuleMasks() => new[] {"mscorlib", "netstandard", "System", "System.*", "Microsoft.*"};
  }

  public interface IGeneratedCodeFiltersProvider
  {
    IEnumerable<AttributeFilter> GetAttributeFilters();
  }

  [ShellComponent]
  public class GeneratedCodeFiltersProvider : IGeneratedCodeFiltersProvider
  {
    public IEnumerable<AttributeFilter> GetAttributeFilters() => new[]
    {
      new AttributeFilter("System.CodeDom.Compiler.GeneratedCodeAttribute"),
      new AttributeFilter("System.Runtime.CompilerServices.CompilerGeneratedAttribute")
    };
  }

  public interface ICoverApplicationFiltersProvider
  {
    CoverageFilterSet GetCoverageFilters();
    AttributeFilterSet GetAttributeFilters();
  }
}

namespace JetBrains.dotCover.Workspace.Snapshot
{
  using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;

  /// <summary>
  /// The loaded snapshot's coverage tree, as it was given; its structure changes as nodes are excluded from it.
  /// </summary>
  [SnapshotClientModelComponent]
  public class CoverageTreeModel : ICoverageTreeStructureProvider
  {
    private readonly WorkspaceSignal myStructureChanged = new WorkspaceSignal();

    public CoverageTreeModel(CoverageNode root)
    {
      Root = root;
    }

    public CoverageNode Root { get; }

    public WorkspaceSignal GetStructureChangedSignalId() => myStructureChanged;

    private Dictionary<CoverageNodeId, CoverageNode> myNodes;

    public CoverageNode GetNode(CoverageNodeId id) =>
      (myNodes ??= Root.SelfAndDescendants().ToDictionary(node => node.Id)).TryGetValue(id, out var node) ? node : null;

    public void FireStructureChanged() => myStructureChanged.Fire();
  }

  [SnapshotClientModelComponent]
  public class ManualNodesFilterConfigurator : IManualNodesFilterConfigurator
  {
    private readonly CoverageTreeModel myTree;

    public ManualNodesFilterConfigurator(CoverageTreeModel tree)
    {
      myTree = tree;
    }

    public HashSet<CoverageNodeId> Excluded { get; } = new HashSet<CoverageNodeId>();

    public bool CanExcludeNodes(IEnumerable<CoverageNodeId> nodeIds) =>
      nodeIds.Any() && nodeIds.All(id => myTree.GetNode(id) is { Kind: not CoverageNodeKind.Root } && !Excluded.Contains(id));

    public Task ExcludeNodes(IEnumerable<CoverageNodeId> nodeIds)
    {
      var unknown = nodeIds.FirstOrDefault(id => myTree.GetNode(id) == null);
      return unknown != null ? Task.FromException(new ArgumentException($"No coverage node {unknown} in the snapshot")) : Change(() => Excluded.UnionWith(nodeIds));
    }

    public bool CanExcludeAllNodesExcept(IEnumerable<CoverageNodeId> nodeIds) => CanExcludeNodes(nodeIds);

    /// <summary>
    /// Excludes the siblings of the given nodes and of each of their ancestors.
    /// </summary>
    public Task ExcludeAllNodesExcept(IEnumerable<CoverageNodeId> nodeIds)
    {
      var kept = nodeIds.Select(myTree.GetNode).SelectMany(node => Ancestors(node).Prepend(node)).ToHashSet();
      return Change(() => Excluded.UnionWith(kept.Where(node => node.Parent != null).SelectMany(node => node.Parent.Children).Where(node => !kept.Contains(node)).Select(node => node.Id)));
    }

    public CoverageNodeId[] GetOptimizedExcludedNodes(IEnumerable<CoverageNodeId> nodeIds)
    {
      var ids = nodeIds.ToHashSet();
      return ids.Where(id => !Ancestors(myTree.GetNode(id)).Any(ancestor => ids.Contains(ancestor.Id))).ToArray();
    }

    public bool HasCurrentlyExcludedNodes() => Excluded.Count > 0;

    public Task ResetExcludedNodes() => Change(Excluded.Clear);

    private Task Change(Action change)
    {
      change();
      myTree.FireStructureChanged();
      return Task.CompletedTask;
    }

    private static IEnumerable<CoverageNode> Ancestors(CoverageNode node)
    {
      for (var parent = node?.Parent; parent != null; parent = parent.Parent)
        yield return parent;
    }
  }

  [SnapshotClientModelComponent]
  public class AutoPropertiesFilterConfigurator : IAutoPropertiesFilterConfigurator
  {
    private readonly CoverageTreeModel myTree;

    public AutoPropertiesFilterConfigurator(CoverageTreeModel tree)
    {
      myTree = tree;
    }

    public bool HideAutoProperties { get; private set; }

    public void SetHideAutoProperties(bool hide)
    {
      HideAutoProperties = hide;
      myTree.FireStructureChanged();
    }

    public bool HasCurrentlyExcludedNodes() => HideAutoProperties && myTree.Root.SelfAndDescendants().Any(node => node.IsAutoProperty);
  }

  [SnapshotClientModelComponent]
  public class DocumentsFilterConfigurator : IDocumentsFilterConfigurator
  {
    private readonly CoverageTreeModel myTree;

    public DocumentsFilterConfigurator(CoverageTreeModel tree)
    {
      myTree = tree;
    }

    public string[] Masks { get; private set; } = new string[0];

    public void SetFilteredDocumentMasks(string[] masks)
    {
      Masks = masks;
      myTree.FireStructureChanged();
    }

    public bool HasCurrentlyExcludedNodes() => myTree.Root.SelfAndDescendants().Any(node => node.SourceFile != null &&
      Masks.Any(mask => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(mask, node.SourceFile)));
  }

  [SnapshotClientModelComponent]
  public class TargetFrameworkFilterConfigurator : ITargetFrameworkFilterConfigurator
  {
    private readonly CoverageTreeModel myTree;
    private readonly HashSet<TargetFrameworkId> myExcluded = new HashSet<TargetFrameworkId>();

    public TargetFrameworkFilterConfigurator(CoverageTreeModel tree)
    {
      myTree = tree;
    }

    public TargetFrameworkId[] GetAllTargetFrameworks() =>
      myTree.Root.SelfAndDescendants().Select(node => node.TargetFramework).Where(framework => framework != null).Distinct().ToArray();

    public TargetFrameworkId[] GetExcludedTargetFrameworks() => myExcluded.ToArray();

    public void Reset(IEnumerable<TargetFrameworkId> excluded)
    {
      myExcluded.Clear();
      myExcluded.UnionWith(excluded);
    }

    public void IncludeTargetFramework(TargetFrameworkId framework) => myExcluded.Remove(framework);

    public void ExcludeTargetFramework(TargetFrameworkId framework) => myExcluded.Add(framework);
  }

  [SnapshotClientModelComponent]
  public class PathMappingRootConsumer : IPathMappingRootConsumer
  {
    public string Root { get; private set; }

    public void SetPathMappingRoot(string root) => Root = root;
  }

  /// <summary>
  /// Writes the snapshot's coverage tree to a report file in each format.
  /// </summary>
  [SnapshotClientModelComponent]
  public class ReportBuilder : IHtmlReportBuilder, IJsonReportBuilder, IDetailedXmlReportBuilder, INDependReportBuilder
  {
    private readonly CoverageTreeModel myTree;

    public ReportBuilder(CoverageTreeModel tree)
    {
      myTree = tree;
    }

    public void BuildReport(string fileName, bool includeEnvironmentSpecificInfo, bool singleFile, string[] pathMappingRoots, CustomWebProxySettings proxySettings, ProgressId progressId)
    {
      var rows = myTree.Root.SelfAndDescendants().Select(node =>
        $"<tr><td>{System.Net.WebUtility.HtmlEncode(node.Name)}</td><td>{node.CoveragePercent}%</td><td>{node.CoveredStatements}/{node.TotalStatements}</td></tr>");
      File.WriteAllText(fileName, "<html><body><table><tr><th>Symbol</th><th>Coverage</th><th>Statements</th></tr>" + string.Join("", rows) + "</table></body></html>");
    }

    void IJsonReportBuilder.BuildReport(string fileName, bool includeEnvironmentSpecificInfo, ProgressId progressId) =>
      File.WriteAllText(fileName, JsonSerializer.Serialize(ToJson(myTree.Root), new JsonSerializerOptions {WriteIndented = true}));

    void IDetailedXmlReportBuilder.BuildReport(string fileName, bool includeEnvironmentSpecificInfo, ProgressId progressId) =>
      new XDocument(ToXml(myTree.Root, "Root")).Save(fileName);

    void INDependReportBuilder.BuildReport(string fileName, bool includeEnvironmentSpecificInfo, ProgressId progressId) =>
      new XDocument(new XElement("PartCoverReport", myTree.Root.SelfAndDescendants().Where(node => node.Kind == CoverageNodeKind.Member)
        .Select(node => new XElement("Method", new XAttribute("Type", node.TypeName ?? ""), new XAttribute("Name", node.Name),
          new XAttribute("Covered", node.CoveredStatements), new XAttribute("Statements", node.TotalStatements))))).Save(fileName);

    private static Dictionary<string, object> ToJson(CoverageNode node) => new Dictionary<string, object>
    {
      ["Kind"] = node.Kind.ToString(), ["Name"] = node.Name, ["CoveredStatements"] = node.CoveredStatements,
      ["TotalStatements"] = node.TotalStatements, ["CoveragePercent"] = node.CoveragePercent, ["Children"] = node.Children.Select(ToJson).ToList()
    };

    private static XElement ToXml(CoverageNode node, string name) =>
      new XElement(name, new XAttribute("Name", node.Name), new XAttribute("CoveredStatements", node.CoveredStatements),
        new XAttribute("TotalStatements", node.TotalStatements), new XAttribute("CoveragePercent", node.CoveragePercent),
        node.Children.Select(child => ToXml(child, child.Kind.ToString())));
  }
}

// Stand-in for the coverage engine's presentation of a snapshot: the tree as nodes with names, kinds and coverage, node icons, snapshot saving and the unit-test statistics groups (JetBrains.dotCover.Shared.CoverageTree, Workspace.Contract.CoverageAnalysis, .SnapshotCore, .UnitTesting)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using JetBrains.DataFlow;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Snapshot;
using JetBrains.Lifetimes;
using JetBrains.UI.Icons;

namespace JetBrains.dotCover.Shared.CoverageTree
{
  public class NodeKind
  {
    public NodeKind(CoverageNodeKind kind) => Kind = kind;
    public CoverageNodeKind Kind { get; }

    /// <summary>
    /// Modules come first among siblings, then namespaces, types and members.
    /// </summary>
    public int Priority => (int) Kind;
  }

  public class NodeInfo
  {
    public NodeInfo(CoverageNode node)
    {
      Id = node.Id;
      FullPresentableName = node.Name;
      Kind = new NodeKind(node.Kind);
      Modifier = node.IsAutoProperty ? "auto" : null;
      HasChildren = node.Children.Count > 0;
    }

    public CoverageNodeId Id { get; }
    public string FullPresentableName { get; }
    public NodeKind Kind { get; }
    public string Modifier { get; }
    public bool HasChildren { get; }
  }

  public interface ICoverageTreeStructureProvider
  {
    NodeInfo GetRootNodeInfo();
    NodeInfo GetNodeInfo(CoverageNodeId nodeId);
    IEnumerable<NodeInfo> GetChildInfos(CoverageNodeId nodeId);
    CoverageNodeId[] GetParentIds(CoverageNodeId nodeId);
    int GetEstimatedNodesCount();
    Task WhenCurrentModificationFinished();
    ISimpleSignal StructureChanged { get; }
  }

  public interface ICoverageNodeIconProvider
  {
    IconId GetIcon(NodeKind kind, string modifier);
  }

  [JetBrains.Application.ShellComponent]
  public class CoverageNodeIconProvider : ICoverageNodeIconProvider
  {
    public IconId GetIcon(NodeKind kind, string modifier) => kind == null ? null : new IconId(kind.Kind + (modifier == null ? "" : "." + modifier));
  }
}

namespace JetBrains.dotCover.Workspace.Contract.CoverageAnalysis
{
  public class CoverageDetails
  {
    public CoverageDetails(CoverageNode node)
    {
      CoveragePercent = node.CoveragePercent;
      TotalStatements = node.TotalStatements;
      CoveredStatements = node.CoveredStatements;
    }

    public int CoveragePercent { get; }
    public int TotalStatements { get; }
    public int CoveredStatements { get; }
  }

  public interface ICoverageDetailsProvider
  {
    CoverageDetails GetRootDetails();
    IEnumerable<CoverageDetails> GetChildDetails(CoverageNodeId nodeId);
    ISimpleSignal DetailsChanged { get; }
  }
}

namespace JetBrains.dotCover.Workspace.Snapshot
{
  using JetBrains.dotCover.Shared.CoverageTree;
  using JetBrains.dotCover.Workspace.Contract.CoverageAnalysis;

  /// <summary>
  /// The snapshot's tree as the tree view shows it: the nodes that are not excluded, in the order they were given, with their coverage.
  /// </summary>
  [SnapshotClientModelComponent]
  public class CoverageTreePresentation : Shared.CoverageTree.ICoverageTreeStructureProvider, ICoverageDetailsProvider
  {
    private readonly CoverageTreeModel myTree;
    private readonly ManualNodesFilterConfigurator myExcluded;

    public CoverageTreePresentation(Lifetime lifetime, CoverageTreeModel tree, ManualNodesFilterConfigurator excluded, IWorkspaceSignalReceiver receiver)
    {
      myTree = tree;
      myExcluded = excluded;
      StructureChanged = new SimpleSignal(lifetime, "CoverageTreePresentation.StructureChanged");
      DetailsChanged = new SimpleSignal(lifetime, "CoverageTreePresentation.DetailsChanged");
      tree.GetStructureChangedSignalId().Advise(lifetime, receiver, StructureChanged.Fire);
    }

    public ISimpleSignal StructureChanged { get; }
    public ISimpleSignal DetailsChanged { get; }

    private IEnumerable<CoverageNode> Children(CoverageNodeId nodeId) =>
      myTree.GetNode(nodeId)?.Children.Where(child => !myExcluded.Excluded.Contains(child.Id)) ?? Enumerable.Empty<CoverageNode>();

    public NodeInfo GetRootNodeInfo() => new NodeInfo(myTree.Root);
    public NodeInfo GetNodeInfo(CoverageNodeId nodeId) => myTree.GetNode(nodeId) is { } node ? new NodeInfo(node) : null;
    public IEnumerable<NodeInfo> GetChildInfos(CoverageNodeId nodeId) => Children(nodeId).Select(child => new NodeInfo(child));

    public CoverageNodeId[] GetParentIds(CoverageNodeId nodeId)
    {
      var parents = new List<CoverageNodeId>();
      for (var node = myTree.GetNode(nodeId)?.Parent; node != null; node = node.Parent)
        parents.Add(node.Id);
      return parents.ToArray();
    }

    public int GetEstimatedNodesCount() => myTree.Root.SelfAndDescendants().Count();
    public Task WhenCurrentModificationFinished() => Task.CompletedTask;
    public CoverageDetails GetRootDetails() => new CoverageDetails(myTree.Root);
    public IEnumerable<CoverageDetails> GetChildDetails(CoverageNodeId nodeId) => Children(nodeId).Select(child => new CoverageDetails(child));
  }
}

namespace JetBrains.dotCover.Workspace.Contract.SnapshotCore
{
  public interface ISnapshotSaver
  {
    Task SaveSnapshotAsync(string filePath, ProgressId progressId);
  }

  /// <summary>
  /// Saves the snapshot's tree as XML.
  /// </summary>
  [SnapshotClientModelComponent]
  public class SnapshotSaver : ISnapshotSaver
  {
    private readonly CoverageNode myRoot;

    public SnapshotSaver(CoverageNode root) => myRoot = root;

    public Task SaveSnapshotAsync(string filePath, ProgressId progressId) => Task.Run(() =>
    {
      XElement ToXml(CoverageNode node) => new XElement(node.Kind.ToString(), new XAttribute("Name", node.Name), new XAttribute("Covered", node.CoveredStatements),
        new XAttribute("Total", node.TotalStatements), node.Children.Select(ToXml));
      new XDocument(ToXml(myRoot)).Save(filePath);
    });
  }
}

namespace JetBrains.dotCover.Workspace.Contract.UnitTesting
{
  using JetBrains.ReSharper.TaskRunnerFramework;

  public interface IUnitTestsCoverageTreeConfigurator
  {
    Task SetTotalGroupAsActiveAsync();
    Task SetUnitTestSessionTotalGroupAsActiveAsync(string sessionId);
    Task SetActiveElementsAsync(string sessionId, UnitTestPersistentElementId[] elementIds);
  }

  /// <summary>
  /// Which tests the tree's counters are for: all, one session's, or the given tests of a session; keeps what it was told last.
  /// </summary>
  [SnapshotClientModelComponent]
  public class UnitTestsCoverageTreeConfigurator : IUnitTestsCoverageTreeConfigurator
  {
    public string ActiveGroup { get; private set; } = "Total";
    public UnitTestPersistentElementId[] ActiveElements { get; private set; }

    public Task SetTotalGroupAsActiveAsync() => Set("Total", null);
    public Task SetUnitTestSessionTotalGroupAsActiveAsync(string sessionId) => Set("Session " + sessionId, null);
    public Task SetActiveElementsAsync(string sessionId, UnitTestPersistentElementId[] elementIds) => Set("Selected in " + sessionId, elementIds);

    private Task Set(string group, UnitTestPersistentElementId[] elements)
    {
      lock (this)
      {
        ActiveGroup = group;
        ActiveElements = elements;
      }
      return Task.CompletedTask;
    }
  }
}

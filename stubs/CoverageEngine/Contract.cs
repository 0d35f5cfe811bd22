// Stand-in for the coverage engine's contract: the coverage tree's nodes, filters and their configurators, report builders and infrastructure data (JetBrains.dotCover.Workspace.Contract.*)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Progress;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.dotCover.Workspace.Contract.CoverageTree
{
  public class CoverageNodeId : IEquatable<CoverageNodeId>
  {
    public CoverageNodeId(int value)
    {
      Value = value;
    }

    public int Value { get; }

    public bool Equals(CoverageNodeId other) => other is not null && Value == other.Value;

    public override bool Equals(object obj) => Equals(obj as CoverageNodeId);

    public override int GetHashCode() => Value;

    public static bool operator ==(CoverageNodeId a, CoverageNodeId b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(CoverageNodeId a, CoverageNodeId b) => !(a == b);

    public override string ToString() => "#" + Value;
  }

  public enum CoverageNodeKind
  {
    Root,
    Module,
    Namespace,
    Type,
    Member
  }

  /// <summary>
  /// A node of the coverage tree with its details and statement coverage.
  /// </summary>
  public class CoverageNode
  {
    public CoverageNode(int id, CoverageNodeKind kind, string name, int coveredStatements, int totalStatements, params CoverageNode[] children)
    {
      Id = new CoverageNodeId(id);
      Kind = kind;
      Name = name;
      CoveredStatements = coveredStatements;
      TotalStatements = totalStatements;
      Children = children.ToList();
      foreach (var child in Children)
        child.Parent = this;
    }

    public CoverageNodeId Id { get; }
    public CoverageNodeKind Kind { get; }
    public string Name { get; }
    public int CoveredStatements { get; }
    public int TotalStatements { get; }
    public IList<CoverageNode> Children { get; }
    public CoverageNode Parent { get; private set; }
    public TargetFrameworkId TargetFramework { get; set; }
    public bool IsAutoProperty { get; set; }
    public string SourceFile { get; set; }

    public int CoveragePercent => TotalStatements == 0 ? 100 : CoveredStatements * 100 / TotalStatements;

    public string ModuleName => Kind == CoverageNodeKind.Module ? Name : Parent?.ModuleName;

    /// <summary>
    /// The full name of the type this node is or belongs to: its namespaces and type names joined with dots.
    /// </summary>
    public string TypeName => Kind == CoverageNodeKind.Member ? Parent?.TypeName :
      Kind == CoverageNodeKind.Namespace || Kind == CoverageNodeKind.Type ? (Parent?.Kind == CoverageNodeKind.Namespace || Parent?.Kind == CoverageNodeKind.Type ? Parent.TypeName + "." : "") + Name : null;

    public IEnumerable<CoverageNode> SelfAndDescendants() => new[] {this}.Concat(Children.SelectMany(child => child.SelfAndDescendants()));
  }
}

namespace JetBrains.dotCover.Workspace.Contract.Filtering
{
  using JetBrains.dotCover.Workspace.Contract.CoverageTree;

  public class CoverageFilter
  {
    public CoverageFilter(string moduleMask, string moduleVersionMask = "*", string classMask = "*", string functionMask = "*", bool isEnabled = true)
    {
      ModuleMask = moduleMask;
      ModuleVersionMask = moduleVersionMask;
      ClassMask = classMask;
      FunctionMask = functionMask;
      IsEnabled = isEnabled;
    }

    public string ModuleMask { get; }
    public string ModuleVersionMask { get; }
    public string ClassMask { get; }
    public string FunctionMask { get; }
    public bool IsEnabled { get; }

    public override string ToString() => $"{ModuleMask};{ModuleVersionMask};{ClassMask};{FunctionMask}{(IsEnabled ? "" : " (disabled)")}";
  }

  public class CoverageFilterSet
  {
    public CoverageFilterSet(IEnumerable<CoverageFilter> includeFilters, IEnumerable<CoverageFilter> excludeFilters, IEnumerable<string> processFilters = null)
    {
      IncludeFilters = includeFilters.ToList();
      ExcludeFilters = excludeFilters.ToList();
      ProcessFilters = (processFilters ?? Enumerable.Empty<string>()).ToList();
    }

    public IList<CoverageFilter> IncludeFilters { get; }
    public IList<CoverageFilter> ExcludeFilters { get; }
    public IList<string> ProcessFilters { get; }
  }

  public class AttributeFilter
  {
    public AttributeFilter(string classMask, bool isEnabled = true)
    {
      ClassMask = classMask;
      IsEnabled = isEnabled;
    }

    public string ClassMask { get; }
    public bool IsEnabled { get; }
  }

  public class AttributeFilterSet
  {
    public AttributeFilterSet(IEnumerable<AttributeFilter> excludeFilters)
    {
      ExcludeFilters = excludeFilters.ToList();
    }

    public IList<AttributeFilter> ExcludeFilters { get; }
  }

  public interface IManualNodesFilterConfigurator
  {
    bool CanExcludeNodes(IEnumerable<CoverageNodeId> nodeIds);
    Task ExcludeNodes(IEnumerable<CoverageNodeId> nodeIds);
    bool CanExcludeAllNodesExcept(IEnumerable<CoverageNodeId> nodeIds);
    Task ExcludeAllNodesExcept(IEnumerable<CoverageNodeId> nodeIds);
    CoverageNodeId[] GetOptimizedExcludedNodes(IEnumerable<CoverageNodeId> nodeIds);
    bool HasCurrentlyExcludedNodes();
    Task ResetExcludedNodes();
  }

  public interface IAutoPropertiesFilterConfigurator
  {
    void SetHideAutoProperties(bool hide);
    bool HasCurrentlyExcludedNodes();
  }

  public interface IDocumentsFilterConfigurator
  {
    void SetFilteredDocumentMasks(string[] masks);
    bool HasCurrentlyExcludedNodes();
  }
}

namespace JetBrains.dotCover.Workspace.Contract.Filtering.TargetFrameworkFilter
{
  public interface ITargetFrameworkFilterConfigurator
  {
    TargetFrameworkId[] GetAllTargetFrameworks();
    TargetFrameworkId[] GetExcludedTargetFrameworks();
    void Reset(IEnumerable<TargetFrameworkId> excluded);
    void IncludeTargetFramework(TargetFrameworkId framework);
    void ExcludeTargetFramework(TargetFrameworkId framework);
  }
}

namespace JetBrains.dotCover.Workspace.Contract.Infrastructure
{
  public class CustomWebProxySettings
  {
    public CustomWebProxySettings(string address)
    {
      Address = address;
    }

    public string Address { get; }
  }

  /// <summary>
  /// Identifies the progress of one engine operation to the client that shows it.
  /// </summary>
  public class ProgressId
  {
    public ProgressId(IProgressIndicator progress)
    {
      Progress = progress;
    }

    public IProgressIndicator Progress { get; }
  }
}

namespace JetBrains.dotCover.Workspace.Contract.Reporting
{
  using JetBrains.dotCover.Workspace.Contract.Infrastructure;

  public interface IHtmlReportBuilder
  {
    void BuildReport(string fileName, bool includeEnvironmentSpecificInfo, bool singleFile, string[] pathMappingRoots, CustomWebProxySettings proxySettings, ProgressId progressId);
  }

  public interface IJsonReportBuilder
  {
    void BuildReport(string fileName, bool includeEnvironmentSpecificInfo, ProgressId progressId);
  }

  public interface IDetailedXmlReportBuilder
  {
    void BuildReport(string fileName, bool includeEnvironmentSpecificInfo, ProgressId progressId);
  }

  public interface INDependReportBuilder
  {
    void BuildReport(string fileName, bool includeEnvironmentSpecificInfo, ProgressId progressId);
  }
}

namespace JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.PathMapping
{
  public interface IPathMappingRootConsumer
  {
    void SetPathMappingRoot(string root);
  }
}

namespace JetBrains.dotCover.Workspace.Contract.WorkspaceCore { internal static class NamespaceAnchor { } }

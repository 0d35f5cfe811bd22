// Stand-in for the coverage engine's contract with the IDE: statements and their documents, per-test coverage, source code mapping, the solution's tree, workspaces from a factory and the filters' profiler form (JetBrains.dotCover.Workspace.*, JetBrains.dotCover.ClientCore.*, JetBrains.dotCover.DataAccess.*)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Catalogs;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Utils;
using JetBrains.ReSharper.TaskRunnerFramework;

namespace JetBrains.dotCover.Workspace.Contract.DocumentsMarkup
{
  /// <summary>
  /// A statement of a method (named by its key), or a synthetic statement of added code when the key is null.
  /// </summary>
  public class StatementId : IEquatable<StatementId>
  {
    public StatementId(string methodKey, int index)
    {
      MethodKey = methodKey;
      Index = index;
    }

    public string MethodKey { get; }
    public int Index { get; }

    public bool IsSynthetic() => MethodKey == null;

    public bool Equals(StatementId other) => other is not null && MethodKey == other.MethodKey && Index == other.Index;
    public override bool Equals(object obj) => Equals(obj as StatementId);
    public override int GetHashCode() => (MethodKey?.GetHashCode() ?? 0) * 397 ^ Index;
    public override string ToString() => (MethodKey ?? "synthetic") + ":" + Index;
  }

  /// <summary>
  /// A statement's place in its source file as the PDB gives it: 1-based lines and columns.
  /// </summary>
  public class PdbRange
  {
    public PdbRange(int line, int column, int endLine, int endColumn)
    {
      Line = line;
      Column = column;
      EndLine = endLine;
      EndColumn = endColumn;
    }

    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; }
    public int EndColumn { get; }
  }

  public class DocumentChecksum : IEquatable<DocumentChecksum>
  {
    public DocumentChecksum(Guid algorithm, byte[] checksum)
    {
      Algorithm = algorithm;
      Checksum = checksum;
    }

    public Guid Algorithm { get; }
    public byte[] Checksum { get; }

    public bool Equals(DocumentChecksum other) => other is not null && Algorithm == other.Algorithm && Checksum.SequenceEqual(other.Checksum);
    public override bool Equals(object obj) => Equals(obj as DocumentChecksum);
    public override int GetHashCode() => Algorithm.GetHashCode();
    public override string ToString() => Convert.ToHexString(Checksum).ToLowerInvariant();
  }

  /// <summary>
  /// What a document is built into: the output assembly and the target framework.
  /// </summary>
  public class DocumentContext
  {
    public DocumentContext(string assemblyName, string targetFrameworkId)
    {
      AssemblyName = assemblyName;
      TargetFrameworkId = targetFrameworkId;
    }

    public string AssemblyName { get; }
    public string TargetFrameworkId { get; }
  }

  public class DocumentChangeInfo
  {
    public DocumentChangeInfo(int startOffset, int oldLength, int newLength)
    {
      StartOffset = startOffset;
      OldLength = oldLength;
      NewLength = newLength;
    }

    public int StartOffset { get; }
    public int OldLength { get; }
    public int NewLength { get; }
  }
}

namespace JetBrains.dotCover.Workspace.Contract.DocumentsMarkup
{
  /// <summary>
  /// A statement of a document in the snapshot: where the PDB puts it, whether it was covered, the coverage tree node it belongs to, and the statements nested in it.
  /// </summary>
  public class DocumentStatement
  {
    public DocumentStatement(StatementId id, PdbRange range, bool isCovered, CoverageNodeId nodeId, params DocumentStatement[] nested)
    {
      Id = id;
      Range = range;
      IsCovered = isCovered;
      NodeId = nodeId;
      Nested = nested;
    }

    public StatementId Id { get; }
    public PdbRange Range { get; }
    public bool IsCovered { get; }
    public CoverageNodeId NodeId { get; }
    public IList<DocumentStatement> Nested { get; }
  }

  public interface IDocumentStatementsProvider
  {
    IList<DocumentStatement> GetStatements(string documentFilePath);
  }

  /// <summary>
  /// The statements of each document of the snapshot, as they were given.
  /// </summary>
  [SnapshotClientModelComponent]
  public class DocumentStatementsProvider : IDocumentStatementsProvider
  {
    public Dictionary<string, List<DocumentStatement>> Documents { get; } = new Dictionary<string, List<DocumentStatement>>();

    public IList<DocumentStatement> GetStatements(string documentFilePath) =>
      Documents.TryGetValue(documentFilePath, out var statements) ? statements : new List<DocumentStatement>();
  }
}

namespace JetBrains.dotCover.Workspace.Contract.UnitTesting
{
  public class UnitTestSessionTestId : IEquatable<UnitTestSessionTestId>
  {
    public UnitTestSessionTestId(string sessionId, UnitTestPersistentElementId persistentElementId)
    {
      SessionId = sessionId;
      PersistentElementId = persistentElementId;
    }

    public string SessionId { get; }
    public UnitTestPersistentElementId PersistentElementId { get; }

    public bool Equals(UnitTestSessionTestId other) => other is not null && SessionId == other.SessionId && Equals(PersistentElementId, other.PersistentElementId);
    public override bool Equals(object obj) => Equals(obj as UnitTestSessionTestId);
    public override int GetHashCode() => PersistentElementId.GetHashCode();
  }
}

namespace JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.ReverseCoverage
{
  using JetBrains.dotCover.Workspace.Contract.UnitTesting;

  /// <summary>
  /// The statements of a document that one test covered.
  /// </summary>
  public class TestCoverageInfo
  {
    public TestCoverageInfo(UnitTestSessionTestId testId, IEnumerable<StatementId> coveredStatements)
    {
      TestId = testId;
      CoveredStatements = coveredStatements.ToList();
    }

    public UnitTestSessionTestId TestId { get; }
    public IList<StatementId> CoveredStatements { get; }
  }

  public interface IDocumentReverseCoverageProvider
  {
    bool IsPerTestInfoAvailable();
    IEnumerable<TestCoverageInfo> GetTestsCoverageInfo(string documentFilePath);
  }

  /// <summary>
  /// The snapshot's coverage of each document by each test, as it was given.
  /// </summary>
  [SnapshotClientModelComponent]
  public class DocumentReverseCoverageProvider : IDocumentReverseCoverageProvider
  {
    public Dictionary<string, List<TestCoverageInfo>> Documents { get; } = new Dictionary<string, List<TestCoverageInfo>>();

    public bool IsPerTestInfoAvailable() => Documents.Count > 0;

    public IEnumerable<TestCoverageInfo> GetTestsCoverageInfo(string documentFilePath) =>
      Documents.TryGetValue(documentFilePath, out var tests) ? tests : Enumerable.Empty<TestCoverageInfo>();
  }
}

namespace JetBrains.dotCover.Workspace.Contract.CoverageTreeReverseCoverage
{
  using JetBrains.dotCover.Workspace.Contract.UnitTesting;

  public interface ICoverageTreeReverseCoverageProvider
  {
    IEnumerable<UnitTestSessionTestId> GetTestsCoveringNode(CoverageNodeId nodeId);
  }

  [SnapshotClientModelComponent]
  public class CoverageTreeReverseCoverageProvider : ICoverageTreeReverseCoverageProvider
  {
    public Dictionary<CoverageNodeId, List<UnitTestSessionTestId>> CoveringTests { get; } = new Dictionary<CoverageNodeId, List<UnitTestSessionTestId>>();

    public IEnumerable<UnitTestSessionTestId> GetTestsCoveringNode(CoverageNodeId nodeId) =>
      CoveringTests.TryGetValue(nodeId, out var tests) ? tests : Enumerable.Empty<UnitTestSessionTestId>();
  }
}

namespace JetBrains.dotCover.Workspace.Contract.SourceCodeMapping
{
  using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;

  public class NestedFunctionInfo : IEquatable<NestedFunctionInfo>
  {
    public NestedFunctionInfo(int? index, string shortName, string signature)
    {
      Index = index;
      ShortName = shortName;
      Signature = signature;
    }

    public int? Index { get; }
    public string ShortName { get; }
    public string Signature { get; }

    public bool Equals(NestedFunctionInfo other) => other is not null && Index == other.Index && ShortName == other.ShortName && Signature == other.Signature;
    public override bool Equals(object obj) => Equals(obj as NestedFunctionInfo);
    public override int GetHashCode() => HashCode.Combine(Index, ShortName, Signature);
    public override string ToString() => $"{(Index.HasValue ? "lambda #" + Index : ShortName)} {Signature}";
  }

  /// <summary>
  /// A place in the source code: a type (nested types listed outermost first), a member, or a function nested in a method.
  /// </summary>
  public class SourceCodeInfo : IEquatable<SourceCodeInfo>
  {
    public SourceCodeInfo(string assemblyName, string targetFrameworkId, string namespaceName, string[] typeNames, string typeMemberName = null,
      string methodSignature = null, string explicitlyImplementedInterfaceSignature = null, NestedFunctionInfo[] nestedFunctionsPath = null)
    {
      AssemblyName = assemblyName;
      TargetFrameworkId = targetFrameworkId;
      NamespaceName = namespaceName;
      TypeNames = typeNames;
      TypeMemberName = typeMemberName;
      MethodSignature = methodSignature;
      ExplicitlyImplementedInterfaceSignature = explicitlyImplementedInterfaceSignature;
      NestedFunctionsPath = nestedFunctionsPath;
    }

    public string AssemblyName { get; }
    public string TargetFrameworkId { get; }
    public string NamespaceName { get; }
    public string[] TypeNames { get; }
    public string TypeMemberName { get; }
    public string MethodSignature { get; }
    public string ExplicitlyImplementedInterfaceSignature { get; }
    public NestedFunctionInfo[] NestedFunctionsPath { get; }

    public bool Equals(SourceCodeInfo other) => other is not null && ToString() == other.ToString();
    public override bool Equals(object obj) => Equals(obj as SourceCodeInfo);
    public override int GetHashCode() => ToString().GetHashCode();

    public override string ToString() =>
      $"{AssemblyName}|{NamespaceName}|{string.Join("+", TypeNames)}|{TypeMemberName}|{MethodSignature}|{string.Join("/", NestedFunctionsPath ?? new NestedFunctionInfo[0])}";
  }

  public interface ISourceCodeToCoverageTreeMapper
  {
    CoverageNodeId TryFindCoverageNode(SourceCodeInfo sourceCodeInfo);
  }

  /// <summary>
  /// Finds the coverage tree node of a type or member by its module, namespace and names.
  /// </summary>
  [SnapshotClientModelComponent]
  public class SourceCodeToCoverageTreeMapper : ISourceCodeToCoverageTreeMapper
  {
    private readonly ICoverageTreeStructureProvider myTree;

    public SourceCodeToCoverageTreeMapper(ICoverageTreeStructureProvider tree)
    {
      myTree = tree;
    }

    public CoverageNodeId TryFindCoverageNode(SourceCodeInfo info)
    {
      var typeName = (string.IsNullOrEmpty(info.NamespaceName) ? "" : info.NamespaceName + ".") + string.Join(".", info.TypeNames);
      return myTree.Root.SelfAndDescendants().FirstOrDefault(node =>
        (node.ModuleName == info.AssemblyName || node.ModuleName == info.AssemblyName + ".dll") &&
        (info.TypeMemberName == null ? node.Kind == CoverageNodeKind.Type && node.TypeName == typeName : node.Kind == CoverageNodeKind.Member && node.TypeName == typeName && node.Name == info.TypeMemberName))?.Id;
    }
  }
}

namespace JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree
{
  public class ProjectOutputAssembly
  {
    public ProjectOutputAssembly(string assemblyName)
    {
      AssemblyName = assemblyName;
    }

    public string AssemblyName { get; }
  }

  public class SolutionFolderNode
  {
    public SolutionFolderNode(string id, string name, string parentId)
    {
      Id = id;
      Name = name;
      ParentId = parentId;
    }

    public string Id { get; }
    public string Name { get; }
    public string ParentId { get; }
  }

  public class ProjectNode
  {
    public ProjectNode(string id, string name, string parentId, params ProjectOutputAssembly[] outputAssemblies)
    {
      Id = id;
      Name = name;
      ParentId = parentId;
      OutputAssemblies = outputAssemblies;
    }

    public string Id { get; }
    public string Name { get; }
    public string ParentId { get; }
    public IList<ProjectOutputAssembly> OutputAssemblies { get; }
  }

  public class SolutionNodeChangedEventArgs<T>
  {
    public SolutionNodeChangedEventArgs(string id, T node)
    {
      Id = id;
      Node = node;
    }

    public string Id { get; }
    public T Node { get; }
  }

  public interface ISolutionBasedCoverageTreeBuilder
  {
    void RebuildTree(IList<SolutionFolderNode> solutionFolderNodes, IList<ProjectNode> projectNodes);
  }

  /// <summary>
  /// The coverage tree of the solution's folders and projects, rebuilt from the solution's structure.
  /// </summary>
  [SnapshotClientModelComponent]
  public class SolutionBasedCoverageTreeBuilder : ISolutionBasedCoverageTreeBuilder
  {
    public IList<SolutionFolderNode> SolutionFolders { get; private set; } = new List<SolutionFolderNode>();
    public IList<ProjectNode> Projects { get; private set; } = new List<ProjectNode>();
    public int Rebuilds { get; private set; }

    public void RebuildTree(IList<SolutionFolderNode> solutionFolderNodes, IList<ProjectNode> projectNodes)
    {
      SolutionFolders = solutionFolderNodes;
      Projects = projectNodes;
      Rebuilds++;
    }
  }
}

namespace JetBrains.dotCover.ClientCore.Workspaces.Model.Interface
{
  public interface IWorkspaceContext
  {
    bool IsSolutionCoverageWorkspace();
  }

  public class WorkspaceContext : IWorkspaceContext
  {
    private readonly bool mySolutionCoverage;

    public WorkspaceContext(bool solutionCoverage)
    {
      mySolutionCoverage = solutionCoverage;
    }

    public bool IsSolutionCoverageWorkspace() => mySolutionCoverage;
  }

  public interface IWorkspaceFactory
  {
    bool CreateWorkspace(object[] contextComponents, out LifetimeDefinition storageLifetimeDefinition, out IWorkspace workspace);
  }

  /// <summary>
  /// Creates the workspaces of solution coverage, each with its own lifetime.
  /// </summary>
  [ShellComponent]
  public class SolutionCoverageWorkspaceFactory : IWorkspaceFactory
  {
    private readonly WorkspacesRegistry myRegistry;
    private readonly Lifetime myLifetime;

    public SolutionCoverageWorkspaceFactory(Lifetime lifetime, WorkspacesRegistry registry)
    {
      myLifetime = lifetime;
      myRegistry = registry;
    }

    public bool CreateWorkspace(object[] contextComponents, out LifetimeDefinition storageLifetimeDefinition, out IWorkspace workspace)
    {
      storageLifetimeDefinition = myLifetime.CreateNested();
      workspace = myRegistry.CreateWorkspace(storageLifetimeDefinition.Lifetime, "Solution coverage", new WorkspaceContext(true));
      return true;
    }
  }

  public static class WorkspaceEx
  {
    /// <summary>
    /// The engine runs in the IDE's process, so it is always reachable.
    /// </summary>
    public static bool HasCommunicationIssues(this IWorkspace workspace) => false;
  }
}

namespace JetBrains.dotCover.DataAccess.Filtering.Dal.Interface
{
  /// <summary>
  /// A filter as the profiler applies it: a wildcard on the module's name, including or excluding it.
  /// </summary>
  public class ProfilerFilter
  {
    public ProfilerFilter(bool include, CoverageFilter filter)
    {
      Include = include;
      Filter = filter;
    }

    public bool Include { get; }
    public CoverageFilter Filter { get; }
  }

  public class ModuleWildcard
  {
    public ModuleWildcard(bool include, string mask, bool wholeModule)
    {
      Include = include;
      Regex = new Regex("^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
      WholeModule = wholeModule;
    }

    public bool Include { get; }
    public Regex Regex { get; }
    public bool WholeModule { get; }
  }

  public static class ProfilerFiltersEx
  {
    public static IList<ProfilerFilter> ToProfilerFilters(this CoverageFilterSet filters) =>
      filters.IncludeFilters.Where(f => f.IsEnabled).Select(f => new ProfilerFilter(true, f))
        .Concat(filters.ExcludeFilters.Where(f => f.IsEnabled).Select(f => new ProfilerFilter(false, f))).ToList();

    public static IList<ModuleWildcard> ToWildcards(this IList<ProfilerFilter> filters) =>
      filters.Select(f => new ModuleWildcard(f.Include, f.Filter.ModuleMask, f.Filter.ClassMask == "*" && f.Filter.FunctionMask == "*")).ToList();
  }

  public static class PatternMetadataFiltersMatcher
  {
    /// <summary>
    /// An assembly is covered when an include wildcard matches its name and no exclude of the whole module does.
    /// </summary>
    public static bool Match(AssemblyNameInfo name, IList<ModuleWildcard> wildcards, out ModuleWildcard matched)
    {
      matched = wildcards.FirstOrDefault(w => !w.Include && w.WholeModule && w.Regex.IsMatch(name.Name));
      if (matched != null)
        return false;
      matched = wildcards.FirstOrDefault(w => w.Include && w.Regex.IsMatch(name.Name));
      return matched != null;
    }
  }
}

namespace JetBrains.DotCover.ClientCore.Zones
{
  public interface IDotCoverUnitTestingZone : IZone { }
}

namespace JetBrains.dotCover.DataAccess.Zones { internal static class NamespaceAnchor { } }
namespace JetBrains.dotCover.Feature.Services.Zones { internal static class NamespaceAnchor { } }
namespace JetBrains.dotCover.Workspace.Zones { internal static class NamespaceAnchor { } }
namespace JetBrains.dotCover.Workspace.Contract.SolutionModel { internal static class NamespaceAnchor { } }
namespace JetBrains.dotCover.Distributions { internal static class NamespaceAnchor { } }
namespace JetBrains.dotCover.WorkspaceTransfer { internal static class NamespaceAnchor { } }

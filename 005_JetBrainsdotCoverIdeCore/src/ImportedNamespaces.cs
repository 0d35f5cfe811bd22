// Namespaces of the coverage IDE layer that the files import without naming any of their types
namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model.Interface { internal static class NamespaceAnchor { } }
namespace JetBrains.dotCover.Ide.Core.TestSession.Model.Interface { internal static class NamespaceAnchor { } }
namespace JetBrains.dotCover.Interactive.Core.Zones { internal static class NamespaceAnchor { } }

// Stand-in for IDE platform namespaces that the parts import without naming any of their types
namespace JetBrains.Application.Environment.Helpers { internal static class NamespaceAnchor { } }
namespace JetBrains.Application.UI.Options { internal static class NamespaceAnchor { } }
namespace JetBrains.Application.UI.PersistentMap { internal static class NamespaceAnchor { } }
namespace JetBrains.Collections { internal static class NamespaceAnchor { } }
namespace JetBrains.Common.Util { internal static class NamespaceAnchor { } }
namespace JetBrains.Diagnostics { internal static class NamespaceAnchor { } }
namespace JetBrains.Platform.RdFramework { internal static class NamespaceAnchor { } }
namespace JetBrains.Platform.RdFramework.Util { internal static class NamespaceAnchor { } }
namespace JetBrains.Platform.Windows.RoboBase { internal static class NamespaceAnchor { } }
namespace JetBrains.UI { internal static class NamespaceAnchor { } }
namespace JetBrains.UI.Tooltips { internal static class NamespaceAnchor { } }
namespace JetBrains.Util.Collections { internal static class NamespaceAnchor { } }
namespace JetBrains.Util.Concurrency.Thread { internal static class NamespaceAnchor { } }
namespace JetBrains.Util.PersistentMap { internal static class NamespaceAnchor { } }
namespace JetBrains.Util.dataStructures { internal static class NamespaceAnchor { } }

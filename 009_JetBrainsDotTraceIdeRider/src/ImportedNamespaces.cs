// Namespaces of the profiler integration that the files import without naming any of their types
namespace JetBrains.DotTrace.Ide.Core.Common.Settings { internal static class NamespaceAnchor { } }
namespace JetBrains.DotTrace.Ide.Core.UnitTesting { internal static class NamespaceAnchor { } }
namespace JetBrains.DotTrace.Ide.Rider.Activity.Profile { internal static class NamespaceAnchor { } }
namespace JetBrains.DotTrace.Ide.Rider.Activity.ProfileFramework { internal static class NamespaceAnchor { } }
namespace JetBrains.DotTrace.Ide.Rider.Helpers.Actions { internal static class NamespaceAnchor { } }
namespace JetBrains.DotTrace.Ide.Rider.Rd { internal static class NamespaceAnchor { } }
namespace JetBrains.DotTrace.Ide.Rider.Runners { internal static class NamespaceAnchor { } }

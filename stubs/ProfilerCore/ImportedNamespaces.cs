// Stand-in for profiler core namespaces that the parts import without naming any of their types
namespace JetBrains.DotTrace.ActionManagement { internal static class NamespaceAnchor { } }
namespace JetBrains.DotTrace.ActiveSessionsManager.Interfaces { internal static class NamespaceAnchor { } }
namespace JetBrains.DotTrace.DalInterface.Timeline { internal static class NamespaceAnchor { } }
namespace JetBrains.Profiler.Configurations { internal static class NamespaceAnchor { } }
namespace JetBrains.Profiler.Features.Common { internal static class NamespaceAnchor { } }
namespace JetBrains.Profiler.Features.Common.Config { internal static class NamespaceAnchor { } }
namespace JetBrains.Profiler.Features.Controls { internal static class NamespaceAnchor { } }
namespace JetBrains.Profiler.Features.ExternalProfiler { internal static class NamespaceAnchor { } }
namespace JetBrains.Profiler.Features.ExternalProfiler.UI { internal static class NamespaceAnchor { } }
namespace JetBrains.Profiler.Platform.PathLike { internal static class NamespaceAnchor { } }
namespace JetBrains.Profiler.ProfilingInstance { internal static class NamespaceAnchor { } }

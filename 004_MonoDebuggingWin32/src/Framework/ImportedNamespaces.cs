// Own namespaces that the files import without naming any of their types
namespace Mono.Debugging.Backend.Threads { internal static class NamespaceAnchor { } }
namespace Mono.Debugging.Backend.Frames { internal static class NamespaceAnchor { } }
namespace Mono.Debugging.Backend.EvaluationContextOverConcretes { internal static class NamespaceAnchor { } }
namespace Mono.Debugging.Win32.Threading { internal static class NamespaceAnchor { } }
namespace Mono.Debugging.Win32.API { internal static class NamespaceAnchor { } }
namespace Mono.Debugging.Win32.Convert { internal static class NamespaceAnchor { } }
namespace Mono.Debugging.Architectures { internal static class NamespaceAnchor { } }

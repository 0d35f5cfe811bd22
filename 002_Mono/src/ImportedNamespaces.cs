// Own namespaces that the files import without naming any of their types
namespace Mono.Debugging.Client.ValueRetrieving { internal static class NamespaceAnchor { } }
namespace Debugger.Common.ManagedSymbols.SymReader { internal static class NamespaceAnchor { } }
namespace Mono.Debugging.Client.Requests { internal static class NamespaceAnchor { } }

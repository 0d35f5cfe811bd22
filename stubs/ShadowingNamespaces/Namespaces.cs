// Stand-in for IDE platform namespaces that only the debugger back end imports, naming none of their types, and that would hide a class of the same name from the other parts (JetBrains.PlatformUtil hides JetBrains.Util.PlatformUtil in code under JetBrains.*)
namespace JetBrains.PlatformUtil { internal static class NamespaceAnchor { } }

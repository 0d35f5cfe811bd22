// Namespaces of the part that the files import and that hold nothing of what they call
namespace JetBrains.dotCover.Interactive.Core.Application.Options.Presenters { internal static class NamespaceAnchor { } }

/*
 * Resolves an import's target type against an assembly by token or else by qualified name,
 * returning NullType.Instance rather than null when neither yields a type.
 */
using JetBrains.Metadata.Reader.API;

namespace Debugger.Common.ManagedSymbols
{
  public static class ManagedImportEx
  {
    public static IMetadataType TryResolveType(this IManagedImport import, IMetadataAssembly assembly)
    {
      var token = import.TargetTypeToken;
      if (!token.IsNil)
      {
        if (!token.IsTypeDef && !token.IsTypeRef && !token.IsTypeSpec) return NullType.Instance;

        var type = assembly.Internals.GetTypeFromToken(token);
        // By operator precedence this reads (type == null && IsTypeRef) || IsTypeDef. A type
        // definition is therefore always rebuilt from its type info, and a reference only when the
        // direct lookup found nothing.
        if (type == null && token.IsTypeRef || token.IsTypeDef)
        {
          type = assembly.Internals.GetTypeInfoFromToken(token).ToClassType();
        }

        return type ?? NullType.Instance;
      }

      if (import.TargetTypeString != null)
        return assembly.Internals.GetTypeFromQualifiedName(import.TargetTypeString, true);
      return NullType.Instance;
    }
  }
}

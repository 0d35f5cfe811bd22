using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.Utils
{
  public static class MetadataUtil
  {
    private static readonly string[] ourCoreLibNames = {"System.Private.CoreLib", "mscorlib", "netstandard", "System.Runtime"};

    /// <summary>
    /// The definition of a class type, or of System.Array for an array; null for other types.
    /// </summary>
    [CanBeNull]
    public static IMetadataTypeInfo GetTypeInfoForMetadataType(this IMetadataType type) => type switch
    {
      IMetadataClassType classType => classType.Type,
      IMetadataArrayType arrayType => (arrayType.GetBaseType() as IMetadataClassType)?.Type,
      _ => null
    };

    /// <summary>
    /// Whether the type is declared in the runtime's core library.
    /// </summary>
    public static bool IsRuntimeCoreLibType(IMetadataClassType type) => ourCoreLibNames.Contains(type.Type.DeclaringAssemblyName?.Name);

    [CanBeNull]
    public static IMetadataType[] GetGenericArgumentsForType(IMetadataType type) => MetadataEx.GetGenericArgumentsForType(type);

    /// <summary>
    /// Whether the method has an attribute of one of the types, matched by full name.
    /// </summary>
    public static bool HasAttributeOfTypes(IMetadataMethod method, params System.Type[] attributeTypes) =>
      method.CustomAttributes.Any(attribute => attributeTypes.Any(type => attribute.UsedConstructor?.DeclaringType.FullyQualifiedName == type.FullName));
  }
}

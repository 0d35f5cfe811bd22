/*
 * Builds string keys for types and methods, always from generic definitions, so List<int> and
 * List<string> get the same Type# tag.
 */
using MetadataLite.API;
using Mono.Debugging.Client.CallStacks;

namespace Mono.Debugging.Client
{
  public static class TagUtil
  {
    public static string GetTag(this IMetadataTypeLite type)
    {
      return TagFromTypeFqn(type.GetGenericTypeDefinition().FullName);
    }

    public static string TagFromTypeFqn(string typeFqn) => $"Type#{typeFqn}";

    public static  string GetTag(this IMetadataMethodLite method)
    {
      var methodDefinition = method.GetGenericDefinition();
      var typeDefinition = methodDefinition.OwnerType.GetGenericTypeDefinition();

      // For example, method M declared on Foo<T> gives Frame#, then the full name of Foo's generic
      // definition, a dot and M.
      return $"Frame#{typeDefinition.FullName}.{methodDefinition.Name}";
    }
  }
}

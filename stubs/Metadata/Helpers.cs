// Stand-in for the IDE platform's metadata helpers (JetBrains.Metadata.Reader.API, JetBrains.Metadata.Reader.Impl): class types made from a definition, type comparison, and a method body's local variables decoded from their signature
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using JetBrains.Metadata.Reader.Impl;

namespace JetBrains.Metadata.Reader.API
{
  public interface IMethodBodyLocalVariable
  {
    IMetadataType Type { get; }
  }

  public static class MetadataTypeFactory
  {
    /// <summary>
    /// The definition instantiated over the arguments, by reference when asked; this reader keeps no custom modifiers.
    /// </summary>
    public static IMetadataType CreateClassType(IMetadataTypeInfo type, IMetadataType[] arguments, IMetadataType[] modifiers, bool isByReference)
    {
      var classType = new ClassType(type, arguments ?? new IMetadataType[0]);
      return isByReference ? new ReferenceType(classType) : classType;
    }
  }

  public static class MetadataTypeUtil
  {
    public static IMetadataType SubstituteGenericArguments(IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution) =>
      type.SubstituteGenericArguments(substitution);
  }

  /// <summary>
  /// Types are equal when their full names are, and, for class types, the names of the assemblies declaring them.
  /// </summary>
  public sealed class MetadataTypeComparer : IEqualityComparer<IMetadataType>
  {
    public static readonly MetadataTypeComparer Instance = new MetadataTypeComparer();

    public bool Equals(IMetadataType x, IMetadataType y) =>
      ReferenceEquals(x, y) || x != null && y != null && x.FullName == y.FullName && AssemblyName(x) == AssemblyName(y);

    public int GetHashCode(IMetadataType type) => type.FullName?.GetHashCode() ?? 0;

    private static string AssemblyName(IMetadataType type) => (type as IMetadataClassType)?.Type.DeclaringAssemblyName?.Name;
  }
}

namespace JetBrains.Metadata.Reader.Impl
{
  using JetBrains.Metadata.Reader.API;

  /// <summary>
  /// The generic parameters a signature's type parameters stand for.
  /// </summary>
  public readonly struct TypeDecodeContext
  {
    internal TypeDecodeContext(GenericContext context) => Context = context;

    internal GenericContext Context { get; }

    public static TypeDecodeContext CreateContextFromMethod(IMetadataMethod method) => new TypeDecodeContext((method as MetadataMethod)?.Context ?? default);
  }

  public static class MethodBodyUtil
  {
    /// <summary>
    /// The local variables of the method's body from its local signature token; none for token 0 or an assembly of another reader.
    /// </summary>
    public static IMethodBodyLocalVariable[] DecodeLocalVariables(uint localVarSigToken, IMetadataMethod method, IMetadataAssembly assembly, TypeDecodeContext context)
    {
      if ((localVarSigToken & 0x00FFFFFF) == 0 || assembly is not MetadataAssembly metadataAssembly)
        return new IMethodBodyLocalVariable[0];
      var signature = metadataAssembly.Reader.GetStandaloneSignature(MetadataTokens.StandaloneSignatureHandle((int) (localVarSigToken & 0x00FFFFFF)));
      return signature.DecodeLocalSignature(metadataAssembly.Provider, context.Context)
        .Select(type => (IMethodBodyLocalVariable) new MethodBodyLocalVariable(type)).ToArray();
    }

    private sealed record MethodBodyLocalVariable(IMetadataType Type) : IMethodBodyLocalVariable;
  }
}

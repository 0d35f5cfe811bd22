// Stand-in for the IDE platform's metadata model (JetBrains.Metadata.Reader.API): types, methods, fields, signatures and method bodies
// read with System.Reflection.Metadata from real assembly files, generic instantiation and substitution, and parsed type names
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;
using AssemblyNameInfo = JetBrains.Metadata.Utils.AssemblyNameInfo;
using MethodSpecification = JetBrains.Metadata.Reader.API.MethodSpecification;

namespace JetBrains.Metadata.Reader.API
{
  public interface IMetadataClassType : IMetadataType
  {
    IMetadataTypeInfo Type { get; }
    IMetadataType[] Arguments { get; }
    string AssemblyQualifiedName { get; }
  }

  public interface IMetadataArrayType : IMetadataType
  {
    IMetadataType ElementType { get; }
    int Rank { get; }
    int[] LBounds { get; }

    /// <summary>
    /// Whether the array is a vector (one dimension, from 0), not a multi-dimensional array of rank 1.
    /// </summary>
    bool IsVector { get; }
  }

  public interface IMetadataReferenceType : IMetadataType
  {
    IMetadataType Type { get; }
  }

  public interface IMetadataPointerType : IMetadataType
  {
    IMetadataType Type { get; }
  }

  public interface IMetadataTypeParameter
  {
    string Name { get; }
    int Index { get; }
    bool IsMethod { get; }
  }

  /// <summary>
  /// A generic parameter of a type or a method standing for its argument.
  /// </summary>
  public interface IMetadataGenericParameterType : IMetadataType
  {
    IMetadataTypeParameter Parameter { get; }
  }

  public interface IMetadataField
  {
    string Name { get; }
    MetadataToken Token { get; }
    bool IsPrivate { get; }
    IMetadataTypeInfo DeclaringType { get; }
    IMetadataType Type { get; }
    bool IsStatic { get; }
    bool IsPublic { get; }

    /// <summary>
    /// The constant of a literal field, null for others.
    /// </summary>
    object ConstantValue { get; }

    IMetadataCustomAttribute[] CustomAttributes { get; }
  }

  public interface IMetadataProperty
  {
    string Name { get; }
    IMetadataTypeInfo DeclaringType { get; }
    IMetadataMethod Getter { get; }
    IMetadataCustomAttribute[] CustomAttributes { get; }
  }

  /// <summary>
  /// An attribute applied to an entity: its constructor, its arguments and its named properties; a System.Type argument is an
  /// IMetadataType, an array argument an object[].
  /// </summary>
  public interface IMetadataCustomAttribute
  {
    IMetadataMethod UsedConstructor { get; }
    object[] ConstructorArguments { get; }
    (string Name, object Value)[] InitializedProperties { get; }
  }

  public interface IMetadataParameter
  {
    string Name { get; }
    IMetadataType Type { get; }
  }

  public interface IMetadataReturnValue
  {
    IMetadataType Type { get; }
  }

  public interface IMetadataLocalVariable
  {
    IMetadataType Type { get; }
  }

  public interface IMetadataMethod
  {
    string Name { get; }
    MetadataToken Token { get; }
    IMetadataAssembly Assembly { get; }
    IMetadataTypeInfo DeclaringType { get; }
    bool IsStatic { get; }
    bool IsVirtual { get; }
    bool IsAbstract { get; }
    bool IsNewSlot { get; }
    bool IsPublic { get; }
    IMetadataCustomAttribute[] CustomAttributes { get; }
    IMetadataTypeParameter[] TypeParameters { get; }
    MethodSignature Signature { get; }
    IMetadataParameter[] Parameters { get; }
    IMetadataReturnValue ReturnValue { get; }
    MethodSpecification[] ImplementedMethods { get; }
  }

  /// <summary>
  /// A method the runtime gives an array type (Get, Set, Address, .ctor), named by a member reference.
  /// </summary>
  public interface IMetadataArrayMethod : IMetadataMethod
  {
  }

  public interface IMethodBody
  {
    Instruction[] Instructions { get; }
    IMetadataLocalVariable[] LocalVariables { get; }
    int MaxStack { get; }
  }

  public sealed class MethodSignature
  {
    internal MethodSignature(bool hasThis, int genericParameterCount, IMetadataType returnType, IMetadataType[] parameterTypes)
    {
      HasThis = hasThis;
      GenericParameterCount = genericParameterCount;
      ReturnType = returnType;
      ParameterTypes = parameterTypes;
    }

    internal MethodSignature(MethodSignature<IMetadataType> signature)
      : this(signature.Header.IsInstance, signature.GenericParameterCount, signature.ReturnType, signature.ParameterTypes.Take(signature.RequiredParameterCount).ToArray())
    {
    }

    public bool HasThis { get; }
    public IMetadataType ReturnType { get; }
    public int ParamCount => ParameterTypes.Length;
    internal int GenericParameterCount { get; }
    internal IMetadataType[] ParameterTypes { get; }

    public MethodSignature SubstituteGenericArguments(IMetadataType owner) => new MethodSignature(HasThis, GenericParameterCount,
      ReturnType.SubstituteGenericArguments(owner), ParameterTypes.Select(type => type.SubstituteGenericArguments(owner)).ToArray());

    public override bool Equals(object obj) => obj is MethodSignature other && HasThis == other.HasThis && GenericParameterCount == other.GenericParameterCount &&
                                               ReturnType.Equals(other.ReturnType) && ParameterTypes.SequenceEqual(other.ParameterTypes);

    public override int GetHashCode() => HashCode.Combine(HasThis, ParameterTypes.Length);
  }

  /// <summary>
  /// A method together with the type it is called on, whose generic arguments fill the method's declaring type's parameters.
  /// </summary>
  public sealed record MethodSpecification(IMetadataMethod Method, IMetadataClassType OwnerType, IMetadataType[] VarargParameters)
  {
    public MethodSpecification(IMetadataMethod method, IMetadataType[] varargParameters) : this(method, method.DeclaringType.ToClassType(), varargParameters)
    {
    }

    public MethodSpecification(IMetadataMethod method) : this(method, new IMetadataType[0])
    {
    }

    public MethodSpecification(IMetadataMethod method, IMetadataClassType ownerType) : this(method, ownerType, new IMetadataType[0])
    {
    }

    public override string ToString() => $"{OwnerType.FullName}.{Method.Name}";
  }

  public sealed record MethodInstantiation(MethodSpecification MethodSpecification, IMetadataType[] GenericArguments);

  public sealed record FieldSpecification(IMetadataField Field, IMetadataClassType OwnerType);

  /// <summary>
  /// The element types of signatures (ECMA-335 II.23.1.16), under their short and their type names.
  /// </summary>
  public enum ElementType : byte
  {
    /// <summary>
    /// Only these element types are defined, though ECMA-335 II.23.1.16 also defines others such as
    /// Void (0x01), String (0x0E) and Object (0x1C). So ToElementType finds no name match for
    /// System.String or System.Object and gives Class for them, and for System.Void it gives
    /// ValueType, because that type's base is System.ValueType.
    /// </summary>
    Boolean = 0x02, Char, I1, U1, I2, U2, I4, U4, I8, U8, R4, R8, ValueType = 0x11, Class, I = 0x18, U,
    SByte = I1, Byte = U1, Int16 = I2, UInt16 = U2, Int32 = I4, UInt32 = U4, Int64 = I8, UInt64 = U8, Single = R4, Double = R8, IntPtr = I, UIntPtr = U
  }

  public static class TypeNamesUtil
  {
    /// <summary>
    /// The type a (possibly assembly-qualified) type name names, as a name only; null when the name does not parse.
    /// </summary>
    public static IMetadataType ParseTypeName(string name) => TypeName.TryParse(name.AsSpan(), out var parsed) ? ToType(parsed) : null;

    private static IMetadataType ToType(TypeName name)
    {
      if (name.IsByRef)
        return new ReferenceType(ToType(name.GetElementType()));
      if (name.IsPointer)
        return new PointerType(ToType(name.GetElementType()));
      if (name.IsArray)
        return new MetadataArrayType(ToType(name.GetElementType()), name.GetArrayRank(), new int[0]) {IsVector = name.IsSZArray};
      var definition = name.IsConstructedGenericType ? name.GetGenericTypeDefinition() : name;
      var assembly = definition.AssemblyName == null ? null : new AssemblyNameInfo(definition.AssemblyName.ToAssemblyName());
      return new ClassType(new MetadataTypeInfo(definition.FullName, assembly),
        name.IsConstructedGenericType ? name.GetGenericArguments().Select(ToType).ToArray() : new IMetadataType[0]);
    }
  }

  public static class MetadataEx
  {
    public static IMetadataType SubstituteGenericArguments(this IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution) => type switch
    {
      GenericParameterType parameter => substitution.TryGetValue(parameter.Parameter, out var argument) ? argument : type,
      ClassType { Arguments.Length: > 0 } classType => classType with {Arguments = classType.Arguments.Select(argument => argument.SubstituteGenericArguments(substitution)).ToArray()},
      MetadataArrayType array => array with {ElementType = array.ElementType.SubstituteGenericArguments(substitution)},
      ReferenceType reference => new ReferenceType(reference.Type.SubstituteGenericArguments(substitution)),
      PointerType pointer => new PointerType(pointer.Type.SubstituteGenericArguments(substitution)),
      _ => type
    };

    public static IMetadataClassType SubstituteGenericArguments(this IMetadataClassType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution) =>
      (IMetadataClassType) ((IMetadataType) type).SubstituteGenericArguments(substitution);

    /// <summary>
    /// Substitutes the generic parameters of the owner's type with the owner's arguments.
    /// </summary>
    public static IMetadataType SubstituteGenericArguments(this IMetadataType type, IMetadataType owner) => type.SubstituteGenericArguments(Substitution(owner));

    /// <summary>
    /// Substitutes the parameters of the specification's owner type and of its method, the latter with the given method arguments.
    /// </summary>
    public static IMetadataType SubstituteGenericArguments(this IMetadataType type, MethodSpecification specification, IMetadataType[] methodArguments)
    {
      var substitution = Substitution(specification.OwnerType);
      foreach (var (parameter, argument) in specification.Method.TypeParameters.Zip(methodArguments))
        substitution[parameter] = argument;
      return type.SubstituteGenericArguments(substitution);
    }

    private static Dictionary<IMetadataTypeParameter, IMetadataType> Substitution(IMetadataType owner) => owner is IMetadataClassType classType
      ? classType.Type.TypeParameters.Zip(classType.Arguments).ToDictionary(pair => pair.First, pair => pair.Second)
      : new Dictionary<IMetadataTypeParameter, IMetadataType>();

    public static IMetadataType[] GetGenericArgumentsForType(this IMetadataType type) => (type as IMetadataClassType)?.Arguments;

    public static IMetadataClassType GetSubstitutionOwner(this IMetadataType type) => type as IMetadataClassType;

    public static IMetadataType GetBaseType(this IMetadataType type) =>
      type is IMetadataArrayType ? MetadataLoader.CoreType("System.Array") : Info(type)?.BaseType?.SubstituteGenericArguments(type);

    public static bool IsEqualTo(this IMetadataType type, IMetadataType other) => Equals(type, other);

    /// <summary>
    /// Whether the type is the other type or one of its base types.
    /// </summary>
    public static bool IsBaseOf(this IMetadataType type, IMetadataType other)
    {
      for (var current = other; current != null; current = current.GetBaseType())
        if (current.IsEqualTo(type))
          return true;
      return false;
    }

    /// <summary>
    /// Whether the interface is implemented by the type, its base types or the interfaces they implement.
    /// </summary>
    public static bool IsImplementedBy(this IMetadataType @interface, IMetadataType type)
    {
      for (var current = type; current != null; current = current.GetBaseType())
        foreach (var implemented in Info(current)?.Interfaces ?? new IMetadataType[0])
        {
          var substituted = implemented.SubstituteGenericArguments(current);
          if (substituted.IsEqualTo(@interface) || @interface.IsImplementedBy(substituted))
            return true;
        }
      return false;
    }

    public static bool IsValueType(this IMetadataType type) => type is IMetadataClassType classType && classType.Type.IsValueType();

    public static bool IsValueType(this IMetadataTypeInfo type) =>
      type is MetadataTypeInfo info && BaseName(info) is "System.ValueType" or "System.Enum" && info.FullyQualifiedName != "System.Enum";

    public static bool IsEnum(this IMetadataType type) => BaseName(Info(type)) == "System.Enum";
    public static bool IsDelegate(this IMetadataType type) => BaseName(Info(type)) == "System.MulticastDelegate";
    public static bool IsNullable(this IMetadataType type) => Info(type)?.FullyQualifiedName == "System.Nullable`1";
    public static bool IsInterface(this IMetadataType type) => ((Info(type)?.Attributes ?? 0) & TypeAttributes.Interface) != 0;
    public static bool IsComObject(this IMetadataType type) => ((Info(type)?.Attributes ?? 0) & TypeAttributes.Import) != 0;
    public static bool IsReferenceType(this IMetadataType type) => type is IMetadataReferenceType;

    /// <summary>
    /// The array of the element type: a vector for rank 1.
    /// </summary>
    public static IMetadataArrayType MakeArrayType(this IMetadataType elementType, int rank) => new MetadataArrayType(elementType, rank, new int[0]);

    public static IMetadataPointerType MakePointerType(this IMetadataType elementType) => new PointerType(elementType);

    public static IMetadataReferenceType MakeReferenceType(this IMetadataType elementType) => new ReferenceType(elementType);

    public static IMetadataType UnwrapFromReferenceType(this IMetadataType type, out bool isReference)
    {
      isReference = type is IMetadataReferenceType;
      return (type as IMetadataReferenceType)?.Type ?? type;
    }

    public static bool IsConstructor(this IMetadataMethod method) => method.Name is ".ctor" or ".cctor";

    public static bool IsExtensionMethod(this IMetadataMethod method) => method.IsStatic &&
      method.CustomAttributes.Any(attribute => attribute.UsedConstructor?.DeclaringType.FullyQualifiedName == "System.Runtime.CompilerServices.ExtensionAttribute");

    /// <summary>
    /// The element type of a primitive type; ValueType for other value types, Class for the rest.
    /// </summary>
    public static ElementType ToElementType(this IMetadataType type) =>
      type is IMetadataClassType { Arguments.Length: 0 } classType && classType.FullyQualifiedName is { } name && name.StartsWith("System.") &&
      Enum.TryParse<ElementType>(name.Substring("System.".Length), out var elementType) && elementType is not (ElementType.ValueType or ElementType.Class)
        ? elementType
        : type.IsValueType() ? ElementType.ValueType : ElementType.Class;

    public static bool IsSimplePrimitive(this ElementType type) => type is >= ElementType.Boolean and <= ElementType.R8 or ElementType.I or ElementType.U;

    private static MetadataTypeInfo Info(IMetadataType type) => (type as IMetadataClassType)?.Type as MetadataTypeInfo;
    private static string BaseName(MetadataTypeInfo info) => (info?.BaseType as IMetadataClassType)?.FullyQualifiedName;

    public static ElementType ToElementType(this Type type) => type.IsPrimitive ? Enum.Parse<ElementType>(type.Name) : throw new ArgumentException($"{type} is not primitive");

    public static int Size(this ElementType type) => type switch
    {
      ElementType.Boolean or ElementType.I1 or ElementType.U1 => 1,
      ElementType.Char or ElementType.I2 or ElementType.U2 => 2,
      ElementType.I4 or ElementType.U4 or ElementType.R4 => 4,
      ElementType.I8 or ElementType.U8 or ElementType.R8 => 8,
      _ => IntPtr.Size
    };

    public static bool IsIntegral(this ElementType type) => type is >= ElementType.Char and <= ElementType.U8 or ElementType.I or ElementType.U;

    public static ElementType ResolveNativeInt(this ElementType type, bool is64Bit) => type switch
    {
      ElementType.I => is64Bit ? ElementType.I8 : ElementType.I4,
      ElementType.U => is64Bit ? ElementType.U8 : ElementType.U4,
      _ => type
    };
  }
}

namespace JetBrains.Metadata.Reader.Impl
{
  using JetBrains.Metadata.Reader.API;

  public abstract record TypeBase : IMetadataType
  {
    public abstract string FullName { get; }
    public virtual string FullyQualifiedName => FullName;
    public virtual MetadataToken Token => default;
    public sealed override string ToString() => FullName;
  }

  internal sealed record ClassType(IMetadataTypeInfo Type, IMetadataType[] Arguments) : TypeBase, IMetadataClassType
  {
    private MetadataTypeInfo Info => (MetadataTypeInfo) Type;
    public override string FullName => Arguments.Length == 0 ? FullyQualifiedName : $"{FullyQualifiedName}[{string.Join(",", Arguments.Select(argument => argument.FullName))}]";
    public override string FullyQualifiedName => Info.FullyQualifiedName;
    public string AssemblyQualifiedName => Type.DeclaringAssemblyName == null ? FullName : $"{FullName}, {Type.DeclaringAssemblyName.FullName}";
    public override MetadataToken Token => Info.Token;
    public bool Equals(ClassType other) => other != null && Type.Equals(other.Type) && Arguments.SequenceEqual(other.Arguments);
    public override int GetHashCode() => Type.GetHashCode();
  }

  public sealed record MetadataArrayType(IMetadataType ElementType, int Rank, int[] LBounds) : TypeBase, IMetadataArrayType
  {
    public bool IsVector { get; init; } = Rank == 1;
    public override string FullName => $"{ElementType.FullName}[{new string(',', Rank - 1)}]";
    public bool Equals(MetadataArrayType other) => other != null && ElementType.Equals(other.ElementType) && Rank == other.Rank && IsVector == other.IsVector;
    public override int GetHashCode() => HashCode.Combine(ElementType, Rank);
  }

  internal sealed record ReferenceType(IMetadataType Type) : TypeBase, IMetadataReferenceType
  {
    public override string FullName => Type.FullName + "&";
  }

  internal sealed record PointerType(IMetadataType Type) : TypeBase, IMetadataPointerType
  {
    public override string FullName => Type.FullName + "*";
  }

  internal sealed record GenericParameterType(IMetadataTypeParameter Parameter) : TypeBase, IMetadataGenericParameterType
  {
    public override string FullName => Parameter.Name;
  }

  /// <summary>
  /// A generic parameter of a type or a method; the parameters of methods are told apart by position only, so that
  /// the signatures of different methods compare.
  /// </summary>
  internal sealed record MetadataTypeParameter(object Owner, bool IsMethod, int Index, string Name) : IMetadataTypeParameter
  {
    public bool Equals(MetadataTypeParameter other) => other != null && IsMethod == other.IsMethod && Index == other.Index && (IsMethod || Equals(Owner, other.Owner));
    public override int GetHashCode() => HashCode.Combine(IsMethod, Index);
  }

  internal sealed record MetadataParameter(IMetadataType Type, string Name = null) : IMetadataParameter, IMetadataReturnValue, IMetadataLocalVariable;

  internal sealed record MethodBody(Instruction[] Instructions, IMetadataLocalVariable[] LocalVariables, int MaxStack) : IMethodBody;

  internal readonly record struct GenericContext(IMetadataTypeParameter[] Type, IMetadataTypeParameter[] Method);

  /// <summary>
  /// A type definition of an assembly, or, without an assembly, a type known by its name only.
  /// </summary>
  internal sealed class MetadataTypeInfo : IMetadataTypeInfo
  {
    private IMetadataTypeParameter[] myTypeParameters;
    private IMetadataMethod[] myMethods;
    private IMetadataField[] myFields;
    private AssemblyNameInfo myDeclaringAssemblyName;

    public MetadataTypeInfo(MetadataAssembly assembly, TypeDefinitionHandle handle, string fullyQualifiedName)
    {
      Assembly = assembly;
      Handle = handle;
      FullyQualifiedName = fullyQualifiedName;
    }

    public MetadataTypeInfo(string fullyQualifiedName, AssemblyNameInfo declaringAssemblyName)
    {
      FullyQualifiedName = fullyQualifiedName;
      myDeclaringAssemblyName = declaringAssemblyName;
    }

    public MetadataAssembly Assembly { get; }
    public TypeDefinitionHandle Handle { get; }
    public string FullyQualifiedName { get; }
    public string Name => Assembly == null ? FullyQualifiedName.Substring(Math.Max(FullyQualifiedName.LastIndexOf('.'), FullyQualifiedName.LastIndexOf('+')) + 1) : Assembly.Reader.GetString(Definition.Name);
    public AssemblyNameInfo DeclaringAssemblyName => Assembly == null ? myDeclaringAssemblyName : myDeclaringAssemblyName ??= new AssemblyNameInfo(Assembly.Reader.GetAssemblyDefinition().GetAssemblyName());
    public MetadataToken Token => new MetadataToken((uint) System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken(Handle));
    private TypeDefinition Definition => Assembly.Reader.GetTypeDefinition(Handle);
    public TypeAttributes Attributes => Assembly == null ? 0 : Definition.Attributes;
    public bool IsSealed => (Attributes & TypeAttributes.Sealed) != 0;
    public bool IsAbstract => (Attributes & TypeAttributes.Abstract) != 0;
    IMetadataAssembly IMetadataTypeInfo.Assembly => Assembly;

    public IMetadataTypeInfo DeclaringType => Assembly == null || Definition.GetDeclaringType().IsNil ? null : Assembly.GetTypeInfo(Definition.GetDeclaringType());

    /// <summary>
    /// The namespace of the type, or of the outermost type it is nested in.
    /// </summary>
    public string NamespaceName => DeclaringType?.NamespaceName ??
      (FullyQualifiedName.Split('+')[0].LastIndexOf('.') is var dot and >= 0 ? FullyQualifiedName.Substring(0, dot) : "");
    private GenericContext Context => new GenericContext(TypeParameters, null);

    public IMetadataTypeParameter[] TypeParameters => myTypeParameters ??= Assembly == null ? new IMetadataTypeParameter[0] : Assembly.TypeParameters(Definition.GetGenericParameters(), this, false);

    public IMetadataMethod[] GetMethods() => myMethods ??= Assembly == null ? new IMetadataMethod[0] : Definition.GetMethods().Select(handle => (IMetadataMethod) new MetadataMethod(this, handle)).ToArray();

    public IMetadataField[] GetFields() => myFields ??= Assembly == null ? new IMetadataField[0] : Definition.GetFields().Select(handle => (IMetadataField) new MetadataField(this, handle)).ToArray();

    public IMetadataType BaseType => Assembly == null || Definition.BaseType.IsNil ? null : Assembly.DecodeType(Definition.BaseType, Context);

    public IMetadataProperty[] GetProperties() => Assembly == null ? new IMetadataProperty[0] : Definition.GetProperties().Select(handle => (IMetadataProperty) new MetadataProperty(this, handle)).ToArray();

    public IMetadataCustomAttribute[] CustomAttributes => Assembly == null ? new IMetadataCustomAttribute[0] : Assembly.CustomAttributes(Definition.GetCustomAttributes());

    public IEnumerable<IMetadataType> Interfaces => Assembly == null ? new IMetadataType[0] :
      Definition.GetInterfaceImplementations().Select(handle => Assembly.DecodeType(Assembly.Reader.GetInterfaceImplementation(handle).Interface, Context));

    public IEnumerable<MethodSpecification> ImplementationsOf(MethodDefinitionHandle method) => Definition.GetMethodImplementations()
      .Select(handle => Assembly.Reader.GetMethodImplementation(handle)).Where(implementation => implementation.MethodBody == method)
      .Select(implementation => Assembly.GetMethodSpecification(implementation.MethodDeclaration, Context));

    /// <summary>
    /// The type instantiated over its own generic parameters.
    /// </summary>
    public IMetadataClassType ToClassType() => new ClassType(this, TypeParameters.Select(parameter => (IMetadataType) new GenericParameterType(parameter)).ToArray());

    public override bool Equals(object obj) => obj is MetadataTypeInfo other && FullyQualifiedName == other.FullyQualifiedName &&
                                               (Assembly == null ? other.Assembly == null && DeclaringAssemblyName?.Name == other.DeclaringAssemblyName?.Name : Handle == other.Handle && Assembly.Mvid == other.Assembly?.Mvid);

    public override int GetHashCode() => FullyQualifiedName.GetHashCode();
    public override string ToString() => FullyQualifiedName;
  }

  internal class MetadataMethod : IMetadataMethod
  {
    private readonly MetadataTypeInfo myDeclaringType;
    private readonly MethodAttributes myAttributes;
    private MethodSignature mySignature;
    private IMetadataTypeParameter[] myTypeParameters;

    public MetadataMethod(MetadataTypeInfo declaringType, MethodDefinitionHandle handle)
    {
      myDeclaringType = declaringType;
      Handle = handle;
      Name = Assembly.Reader.GetString(Definition.Name);
      myAttributes = Definition.Attributes;
    }

    protected MetadataMethod(MetadataTypeInfo declaringType, string name, MethodSignature signature)
    {
      myDeclaringType = declaringType;
      Name = name;
      mySignature = signature;
      myAttributes = MethodAttributes.Public;
    }

    public MethodDefinitionHandle Handle { get; }
    public MetadataAssembly Assembly => myDeclaringType.Assembly;
    IMetadataAssembly IMetadataMethod.Assembly => Assembly;
    public MetadataToken Token => new MetadataToken((uint) System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken(Handle));
    public MethodDefinition Definition => Assembly.Reader.GetMethodDefinition(Handle);
    public GenericContext Context => new GenericContext(myDeclaringType.TypeParameters, TypeParameters);

    public string Name { get; }
    public IMetadataTypeInfo DeclaringType => myDeclaringType;
    public bool IsStatic => (myAttributes & MethodAttributes.Static) != 0;
    public bool IsVirtual => (myAttributes & MethodAttributes.Virtual) != 0;
    public bool IsAbstract => (myAttributes & MethodAttributes.Abstract) != 0;
    public bool IsNewSlot => (myAttributes & MethodAttributes.VtableLayoutMask) == MethodAttributes.NewSlot;
    public bool IsPublic => (myAttributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Public;
    public IMetadataCustomAttribute[] CustomAttributes => Handle.IsNil ? new IMetadataCustomAttribute[0] : Assembly.CustomAttributes(Definition.GetCustomAttributes());

    public IMetadataTypeParameter[] TypeParameters => myTypeParameters ??= Handle.IsNil ? new IMetadataTypeParameter[0] : Assembly.TypeParameters(Definition.GetGenericParameters(), this, true);
    public MethodSignature Signature => mySignature ??= new MethodSignature(Definition.DecodeSignature(Assembly.Provider, Context));
    public IMetadataParameter[] Parameters => Signature.ParameterTypes.Select((type, i) => (IMetadataParameter) new MetadataParameter(type, ParameterName(i + 1))).ToArray();

    private string ParameterName(int sequenceNumber) => Handle.IsNil ? null : Definition.GetParameters().Select(Assembly.Reader.GetParameter)
      .Where(parameter => parameter.SequenceNumber == sequenceNumber).Select(parameter => Assembly.Reader.GetString(parameter.Name)).FirstOrDefault();
    public IMetadataReturnValue ReturnValue => new MetadataParameter(Signature.ReturnType);
    public MethodSpecification[] ImplementedMethods => Handle.IsNil ? new MethodSpecification[0] : myDeclaringType.ImplementationsOf(Handle).ToArray();

    public override bool Equals(object obj) => obj is MetadataMethod other && myDeclaringType.Equals(other.myDeclaringType) && Handle == other.Handle && Name == other.Name;
    public override int GetHashCode() => HashCode.Combine(myDeclaringType, Name);
    public override string ToString() => $"{myDeclaringType}.{Name}";
  }

  internal sealed class ArrayMethod : MetadataMethod, IMetadataArrayMethod
  {
    public ArrayMethod(MetadataTypeInfo array, string name, MethodSignature signature) : base(array, name, signature)
    {
    }
  }

  internal sealed class MetadataField : IMetadataField
  {
    public MetadataField(MetadataTypeInfo declaringType, FieldDefinitionHandle handle)
    {
      Owner = declaringType;
      Handle = handle;
      Name = declaringType.Assembly.Reader.GetString(declaringType.Assembly.Reader.GetFieldDefinition(handle).Name);
    }

    public IMetadataTypeInfo DeclaringType => Owner;
    private MetadataTypeInfo Owner { get; }
    public FieldDefinitionHandle Handle { get; }
    public string Name { get; }
    public MetadataToken Token => new MetadataToken((uint) System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken(Handle));
    private FieldDefinition Definition => Owner.Assembly.Reader.GetFieldDefinition(Handle);
    public bool IsPrivate => (Definition.Attributes & FieldAttributes.FieldAccessMask) == FieldAttributes.Private;
    public IMetadataType Type => Definition.DecodeSignature(Owner.Assembly.Provider, new GenericContext(Owner.TypeParameters, null));
    public bool IsStatic => (Definition.Attributes & FieldAttributes.Static) != 0;
    public bool IsPublic => (Definition.Attributes & FieldAttributes.FieldAccessMask) == FieldAttributes.Public;
    public object ConstantValue => Definition.GetDefaultValue() is { IsNil: false } handle ? Owner.Assembly.ConstantValue(handle) : null;
    public IMetadataCustomAttribute[] CustomAttributes => Owner.Assembly.CustomAttributes(Definition.GetCustomAttributes());

    public override bool Equals(object obj) => obj is MetadataField other && Owner.Equals(other.Owner) && Handle == other.Handle;
    public override int GetHashCode() => HashCode.Combine(Owner, Handle);
    public override string ToString() => $"{DeclaringType}.{Name}";
  }

  /// <summary>
  /// Builds the types of signatures; generic parameters are those of the context, or ones of no owner outside of it.
  /// </summary>
  internal sealed class TypeProvider : ISignatureTypeProvider<IMetadataType, GenericContext>
  {
    private readonly MetadataAssembly myAssembly;

    public TypeProvider(MetadataAssembly assembly) => myAssembly = assembly;

    public IMetadataType GetPrimitiveType(PrimitiveTypeCode typeCode) => MetadataLoader.CoreType("System." + typeCode);
    public IMetadataType GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => myAssembly.DecodeType(handle, default);
    public IMetadataType GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) => myAssembly.DecodeType(handle, default);
    public IMetadataType GetTypeFromSpecification(MetadataReader reader, GenericContext context, TypeSpecificationHandle handle, byte rawTypeKind) => myAssembly.DecodeType(handle, context);
    public IMetadataType GetGenericInstantiation(IMetadataType genericType, ImmutableArray<IMetadataType> typeArguments) => new ClassType(((IMetadataClassType) genericType).Type, typeArguments.ToArray());
    public IMetadataType GetArrayType(IMetadataType elementType, ArrayShape shape) =>
      new MetadataArrayType(elementType, shape.Rank, shape.LowerBounds.Concat(Enumerable.Repeat(0, shape.Rank - shape.LowerBounds.Length)).ToArray()) {IsVector = false};
    public IMetadataType GetSZArrayType(IMetadataType elementType) => new MetadataArrayType(elementType, 1, new int[0]);
    public IMetadataType GetByReferenceType(IMetadataType elementType) => new ReferenceType(elementType);
    public IMetadataType GetPointerType(IMetadataType elementType) => new PointerType(elementType);
    public IMetadataType GetGenericTypeParameter(GenericContext context, int index) => Parameter(context.Type, false, index);
    public IMetadataType GetGenericMethodParameter(GenericContext context, int index) => Parameter(context.Method, true, index);
    public IMetadataType GetFunctionPointerType(MethodSignature<IMetadataType> signature) => GetPrimitiveType(PrimitiveTypeCode.IntPtr);
    public IMetadataType GetModifiedType(IMetadataType modifier, IMetadataType unmodifiedType, bool isRequired) => unmodifiedType;
    public IMetadataType GetPinnedType(IMetadataType elementType) => elementType;

    private static IMetadataType Parameter(IMetadataTypeParameter[] parameters, bool isMethod, int index) =>
      new GenericParameterType(parameters != null && index < parameters.Length ? parameters[index] : new MetadataTypeParameter(null, isMethod, index, (isMethod ? "!!" : "!") + index));
  }
}

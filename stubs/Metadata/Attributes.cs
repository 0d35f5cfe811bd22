// Stand-in for the IDE platform's metadata reader (JetBrains.Metadata): properties, field constants and custom attributes, decoded over System.Reflection.Metadata
using System.Collections.Immutable;
using System.Linq;
using System.Reflection.Metadata;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  public partial class MetadataAssembly
  {
    internal IMetadataCustomAttribute[] CustomAttributes(CustomAttributeHandleCollection handles) =>
      handles.Select(handle => (IMetadataCustomAttribute) new MetadataCustomAttribute(this, Reader.GetCustomAttribute(handle))).ToArray();

    internal object ConstantValue(ConstantHandle handle)
    {
      var constant = Reader.GetConstant(handle);
      return Reader.GetBlobReader(constant.Value).ReadConstant(constant.TypeCode);
    }

    private sealed class MetadataCustomAttribute : IMetadataCustomAttribute
    {
      public MetadataCustomAttribute(MetadataAssembly assembly, CustomAttribute attribute)
      {
        UsedConstructor = assembly.GetMethodSpecification(attribute.Constructor, default).Method;
        var value = attribute.DecodeValue(new AttributeTypeProvider(assembly));
        ConstructorArguments = value.FixedArguments.Select(argument => Value(argument.Value)).ToArray();
        InitializedProperties = value.NamedArguments.Where(argument => argument.Kind == CustomAttributeNamedArgumentKind.Property)
          .Select(argument => (argument.Name, Value(argument.Value))).ToArray();
      }

      public IMetadataMethod UsedConstructor { get; }
      public object[] ConstructorArguments { get; }
      public (string Name, object Value)[] InitializedProperties { get; }

      private static object Value(object value) =>
        value is ImmutableArray<CustomAttributeTypedArgument<IMetadataType>> array ? array.Select(element => Value(element.Value)).ToArray() : value;
    }

    private sealed class AttributeTypeProvider : ICustomAttributeTypeProvider<IMetadataType>
    {
      private readonly MetadataAssembly myAssembly;

      public AttributeTypeProvider(MetadataAssembly assembly)
      {
        myAssembly = assembly;
      }

      public IMetadataType GetPrimitiveType(PrimitiveTypeCode typeCode) => myAssembly.Provider.GetPrimitiveType(typeCode);
      public IMetadataType GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => myAssembly.Provider.GetTypeFromDefinition(reader, handle, rawTypeKind);
      public IMetadataType GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) => myAssembly.Provider.GetTypeFromReference(reader, handle, rawTypeKind);
      public IMetadataType GetSZArrayType(IMetadataType elementType) => myAssembly.Provider.GetSZArrayType(elementType);
      public IMetadataType GetSystemType() => MetadataLoader.CoreType("System.Type");
      public bool IsSystemType(IMetadataType type) => type.FullName == "System.Type";

      /// <summary>
      /// A type named without its assembly is looked up in the attribute's assembly.
      /// </summary>
      public IMetadataType GetTypeFromSerializedName(string name) =>
        (name.Contains(',') ? null : myAssembly.FindType(name)?.ToClassType()) ?? TypeNamesUtil.ParseTypeName(name);

      public PrimitiveTypeCode GetUnderlyingEnumType(IMetadataType type) =>
        System.Enum.Parse<PrimitiveTypeCode>(((IMetadataClassType) type).Type.GetFields().First(field => !field.IsStatic).Type.FullName.Substring("System.".Length));
    }
  }

  internal sealed class MetadataProperty : IMetadataProperty
  {
    private readonly MetadataTypeInfo myDeclaringType;
    private readonly PropertyDefinition myDefinition;

    public MetadataProperty(MetadataTypeInfo declaringType, PropertyDefinitionHandle handle)
    {
      myDeclaringType = declaringType;
      myDefinition = declaringType.Assembly.Reader.GetPropertyDefinition(handle);
      Name = declaringType.Assembly.Reader.GetString(myDefinition.Name);
    }

    public string Name { get; }
    public IMetadataTypeInfo DeclaringType => myDeclaringType;
    public IMetadataMethod Getter => myDefinition.GetAccessors().Getter is { IsNil: false } getter ? new MetadataMethod(myDeclaringType, getter) : null;
    public IMetadataCustomAttribute[] CustomAttributes => myDeclaringType.Assembly.CustomAttributes(myDefinition.GetCustomAttributes());
    public override string ToString() => $"{myDeclaringType}.{Name}";
  }
}

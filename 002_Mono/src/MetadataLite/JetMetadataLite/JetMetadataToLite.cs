/*
 * Wraps the platform's metadata reader types, methods, fields, properties and custom attributes in
 * the lite interfaces, so callers work with one model. Every member wrapper keeps the type it was
 * reached from as its owner. Field, parameter and getter types are substituted against that
 * owner's generic arguments, so members listed from a constructed type show its argument types.
 * Attribute values pass through ToLiteValue, which turns metadata types, including those inside
 * arrays, into lite types. Wrappers are made anew on each access and compare by the wrapped
 * metadata objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Metadata.Reader.API;
using MetadataLite.API;

namespace MetadataLite.JetMetadataLite
{
  /// <summary>
  /// The lite view of the platform's metadata: types with their generic arguments, and their members seen from them.
  /// </summary>
  public static class JetMetadataToLite
  {
    /// <summary>
    /// Null stays null, so a chain such as a missing base type ends without a wrapper.
    /// </summary>
    public static IMetadataTypeLite ToLite(this IMetadataType type) => type == null ? null : new JetMetadataTypeLite(type);

    /// <summary>
    /// The lite method as seen from its owner type.
    /// </summary>
    public static IMetadataMethodLite ToLite(IMetadataMethod method, IMetadataClassType ownerType) => method == null ? null : new JetMethodLite(method, new JetMetadataTypeLite(ownerType));

    /// <summary>
    /// Converts an attribute argument. A metadata type becomes its lite type, and an object array
    /// is converted element by element, recursively, so nested arrays work too. Anything else, such
    /// as a number or string, is returned as it is.
    /// </summary>
    internal static object ToLiteValue(object value) => value switch
    {
      IMetadataType type => ToLite(type),
      object[] array => array.Select(ToLiteValue).ToArray(),
      _ => value
    };
  }

  /// <summary>
  /// A lite type as a runtime type, for attributes whose properties take one.
  /// </summary>
  public class MetadataLiteTypeWrapper : TypeDelegator
  {
    /// <summary>
    /// TypeDelegator forwards every member not overridden here to typeof(object), so only the three
    /// names come from the lite type.
    /// </summary>
    public MetadataLiteTypeWrapper(IMetadataTypeLite type) : base(typeof(object))
    {
      LiteType = type;
    }

    public IMetadataTypeLite LiteType { get; }
    public override string Name => LiteType.Name;
    public override string FullName => LiteType.FullName;
    public override string AssemblyQualifiedName => LiteType.AssemblyQualifiedName;
  }

  public sealed class JetMetadataTypeLite : IMetadataTypeLite
  {
    public JetMetadataTypeLite(IMetadataType type)
    {
      MetadataType = type;
    }

    public IMetadataType MetadataType { get; }
    /// <summary>
    /// Null for any type that is not a class type; the members that read it then fall back to empty
    /// lists, zero or this.
    /// </summary>
    private IMetadataTypeInfo Info => (MetadataType as IMetadataClassType)?.Type;

    /// <summary>
    /// A generic definition (the type over its own parameters) is named without arguments, as the runtime names it.
    /// </summary>
    public string FullName => MetadataType is IMetadataClassType classType && classType.Arguments.Select(argument => argument.FullName).SequenceEqual(classType.Type.TypeParameters.Select(parameter => parameter.Name))
      ? classType.FullyQualifiedName
      : MetadataType.FullName;
    /// <summary>
    /// Takes the text after the last dot or plus, so a nested type "A.B+C" is named "C".
    /// </summary>
    public string Name => MetadataType.FullyQualifiedName.Split('.', '+').Last();
    /// <summary>
    /// Appends a comma, a space and the declaring assembly's full name, as runtime
    /// assembly-qualified names do; with no known assembly the full name alone is returned.
    /// </summary>
    public string AssemblyQualifiedName => Info?.DeclaringAssemblyName is { } assembly ? $"{FullName}, {assembly.FullName}" : FullName;
    /// <summary>
    /// A new assembly wrapper on each read, holding only the full name.
    /// </summary>
    public IMetadataAssemblyLite Assembly => Info?.DeclaringAssemblyName is { } assembly ? new AssemblyLite(assembly.FullName) : null;
    public IMetadataTypeLite BaseType => JetMetadataToLite.ToLite(MetadataType.GetBaseType());
    public bool IsEnum => MetadataType.IsEnum();
    public bool IsValueType => MetadataType.IsValueType();
    /// <summary>
    /// A type with no type info counts as having zero parameters.
    /// </summary>
    public int GenericParameterCount => Info?.TypeParameters.Length ?? 0;
    /// <summary>
    /// Types that are not class types have no arguments and give an empty array.
    /// </summary>
    public IMetadataTypeLite[] GenericArguments => ((MetadataType as IMetadataClassType)?.Arguments ?? new IMetadataType[0]).Select(JetMetadataToLite.ToLite).ToArray();
    public IReadOnlyList<IMetadataCustomAttributeLite> CustomAttributes => Info?.CustomAttributes.Select(attribute => (IMetadataCustomAttributeLite) new AttributeLite(attribute)).ToList() ?? new List<IMetadataCustomAttributeLite>();

    /// <summary>
    /// Rebuilds a class type from the type info alone, without this type's arguments; a type with
    /// no Info is returned as its own definition.
    /// </summary>
    public IMetadataTypeLite GetGenericTypeDefinition() => Info == null ? this : new JetMetadataTypeLite(Info.ToClassType());

    /// <summary>
    /// Pairs each type parameter of the definition with the argument at the same position and
    /// substitutes them. Zip stops at the shorter list, so extra arguments are ignored. Every
    /// argument must be a JetMetadataTypeLite, or the cast throws InvalidCastException.
    /// </summary>
    public IMetadataTypeLite MakeGenericType(IMetadataTypeLite[] arguments) =>
      new JetMetadataTypeLite(Info.ToClassType().SubstituteGenericArguments(Info.TypeParameters.Zip(arguments, (parameter, argument) => (parameter, ((JetMetadataTypeLite) argument).MetadataType))
        .ToDictionary(pair => pair.parameter, pair => pair.Item2)));

    /// <summary>
    /// Each member is wrapped with this type as its owner, so a method listed from a constructed
    /// type reports that type, not the definition, as its declaring type.
    /// </summary>
    public IReadOnlyList<IMetadataMethodLite> GetMethods() => Info?.GetMethods().Select(method => (IMetadataMethodLite) new JetMethodLite(method, this)).ToList() ?? new List<IMetadataMethodLite>();
    public IReadOnlyList<IMetadataPropertyLite> GetProperties() => Info?.GetProperties().Select(property => (IMetadataPropertyLite) new JetPropertyLite(property, this)).ToList() ?? new List<IMetadataPropertyLite>();
    public IReadOnlyList<IMetadataFieldLite> GetFields() => Info?.GetFields().Select(field => (IMetadataFieldLite) new JetFieldLite(field, this)).ToList() ?? new List<IMetadataFieldLite>();

    /// <summary>
    /// Keeps static fields with a constant value, which leaves out the instance field an enum
    /// stores its value in; for enum Color { Red = 1 } this yields ("Red", 1).
    /// </summary>
    public IReadOnlyList<(string, object)> GetEnumElements() =>
      Info?.GetFields().Where(field => field.IsStatic && field.ConstantValue != null).Select(field => (field.Name, field.ConstantValue)).ToList() ?? new List<(string, object)>();

    /// <summary>
    /// Equality and hash both defer to the wrapped metadata type, so wrappers made anew on each
    /// access can still be matched.
    /// </summary>
    public override bool Equals(object obj) => obj is JetMetadataTypeLite other && MetadataType.Equals(other.MetadataType);
    public override int GetHashCode() => MetadataType.GetHashCode();
    public override string ToString() => FullName;

    private sealed class AssemblyLite : IMetadataAssemblyLite
    {
      public AssemblyLite(string fullName)
      {
        FullName = fullName;
      }

      public string FullName { get; }
    }
  }

  public sealed class JetMethodLite : IMetadataMethodLite
  {
    private readonly JetMetadataTypeLite myOwner;
    /// <summary>
    /// Null means the method's own type parameters are not bound; IsGenericMethodDefinition reads
    /// that.
    /// </summary>
    private readonly IMetadataType[] myGenericArguments;

    public JetMethodLite(IMetadataMethod method, JetMetadataTypeLite owner, IMetadataType[] genericArguments = null)
    {
      Method = method;
      myOwner = owner;
      myGenericArguments = genericArguments;
    }

    public IMetadataMethod Method { get; }
    public string Name => Method.Name;
    /// <summary>
    /// Both this and OwnerType return the type the method was reached from, which may be a derived
    /// or constructed type rather than the one that declares it.
    /// </summary>
    public IMetadataTypeLite DeclaringType => myOwner;
    public IMetadataTypeLite OwnerType => myOwner;
    public bool IsStatic => Method.IsStatic;
    public bool IsVirtual => Method.IsVirtual;
    public bool IsNewSlot => Method.IsNewSlot;
    public bool IsPublic => Method.IsPublic;
    public bool IsConstructor => Method.IsConstructor();
    public bool IsGenericMethod => Method.TypeParameters.Length > 0;
    public bool IsGenericMethodDefinition => IsGenericMethod && myGenericArguments == null;
    public IMetadataTypeLite[] GenericArguments => (myGenericArguments ?? new IMetadataType[0]).Select(JetMetadataToLite.ToLite).ToArray();
    public IReadOnlyList<IMetadataCustomAttributeLite> CustomAttributes => Method.CustomAttributes.Select(attribute => (IMetadataCustomAttributeLite) new AttributeLite(attribute)).ToList();

    /// <summary>
    /// Each parameter type has the owner's generic arguments substituted in, so for an owner
    /// List&lt;int&gt; a parameter of type T becomes int. Names are not kept and come out null.
    /// </summary>
    public IMetadataParameterLite[] Parameters =>
      Method.Parameters.Select(parameter => (IMetadataParameterLite) new ParameterLite(JetMetadataToLite.ToLite(parameter.Type.SubstituteGenericArguments(myOwner.MetadataType)))).ToArray();

    /// <summary>
    /// Keeps the method but moves it onto the owner's generic definition and drops any method
    /// arguments. The result is therefore a generic method definition whenever the method has type
    /// parameters.
    /// </summary>
    public IMetadataMethodLite GetGenericDefinition() => new JetMethodLite(Method, (JetMetadataTypeLite) myOwner.GetGenericTypeDefinition());

    /// <summary>
    /// Two wrappers of one method differ when reached from different owners. The hash uses only the
    /// method, which stays consistent with this, since equal wrappers have equal methods.
    /// </summary>
    public override bool Equals(object obj) => obj is JetMethodLite other && Method.Equals(other.Method) && myOwner.Equals(other.myOwner);
    public override int GetHashCode() => Method.GetHashCode();
    public override string ToString() => $"{myOwner}.{Name}";

    private sealed class ParameterLite : IMetadataParameterLite
    {
      public ParameterLite(IMetadataTypeLite type)
      {
        Type = type;
      }

      public string Name => null;
      public IMetadataTypeLite Type { get; }
    }
  }

  public sealed class JetFieldLite : IMetadataFieldLite
  {
    private readonly JetMetadataTypeLite myOwner;

    public JetFieldLite(IMetadataField field, JetMetadataTypeLite owner)
    {
      Field = field;
      myOwner = owner;
    }

    public IMetadataField Field { get; }
    public string Name => Field.Name;
    public IMetadataTypeLite DeclaringType => myOwner;
    public bool IsStatic => Field.IsStatic;
    public bool IsPublic => Field.IsPublic;
    /// <summary>
    /// Substituted against the owner, like method parameters.
    /// </summary>
    public IMetadataTypeLite Type => JetMetadataToLite.ToLite(Field.Type.SubstituteGenericArguments(myOwner.MetadataType));
    public IReadOnlyList<IMetadataCustomAttributeLite> CustomAttributes => Field.CustomAttributes.Select(attribute => (IMetadataCustomAttributeLite) new AttributeLite(attribute)).ToList();
    public override string ToString() => $"{myOwner}.{Name}";
  }

  public sealed class JetPropertyLite : IMetadataPropertyLite
  {
    private readonly IMetadataProperty myProperty;
    private readonly JetMetadataTypeLite myOwner;

    public JetPropertyLite(IMetadataProperty property, JetMetadataTypeLite owner)
    {
      myProperty = property;
      myOwner = owner;
    }

    public string Name => myProperty.Name;
    public IMetadataTypeLite DeclaringType => myOwner;
    /// <summary>
    /// Null when the property has no getter; the getter is given the property's owner.
    /// </summary>
    public IMetadataMethodLite Getter => myProperty.Getter is { } getter ? new JetMethodLite(getter, myOwner) : null;
    public IReadOnlyList<IMetadataCustomAttributeLite> CustomAttributes => myProperty.CustomAttributes.Select(attribute => (IMetadataCustomAttributeLite) new AttributeLite(attribute)).ToList();
    public override string ToString() => $"{myOwner}.{Name}";
  }

  internal sealed class AttributeLite : IMetadataCustomAttributeLite
  {
    private readonly IMetadataCustomAttribute myAttribute;

    public AttributeLite(IMetadataCustomAttribute attribute)
    {
      myAttribute = attribute;
    }

    /// <summary>
    /// The owner is the constructor's declaring type rebuilt as a class type; a new wrapper is made
    /// on each read.
    /// </summary>
    public IMetadataMethodLite UsedConstructor => new JetMethodLite(myAttribute.UsedConstructor, new JetMetadataTypeLite(myAttribute.UsedConstructor.DeclaringType.ToClassType()));

    public IReadOnlyList<MetadataAttributeValueLite> ConstructorArguments =>
      myAttribute.ConstructorArguments.Select(argument => new MetadataAttributeValueLite(JetMetadataToLite.ToLiteValue(argument))).ToList();

    /// <summary>
    /// Each named property with the property of the attribute type (or of a base) that it sets.
    /// </summary>
    public IReadOnlyList<MetadataPropertyInitializationLite> InitializedProperties => myAttribute.InitializedProperties.Select(initialization =>
      new MetadataPropertyInitializationLite(Property(initialization.Name), new MetadataAttributeValueLite(JetMetadataToLite.ToLiteValue(initialization.Value)))).ToList();

    /// <summary>
    /// Finds the property a named attribute argument sets. It walks from the attribute type through
    /// its base types until one declares a property of that name, so a property declared only on a
    /// base attribute class is found after one or more steps up.
    /// </summary>
    private IMetadataEntityLite Property(string name)
    {
      for (var type = UsedConstructor.DeclaringType; type != null; type = type.BaseType)
        if (type.GetProperties().FirstOrDefault(property => property.Name == name) is { } property)
          return property;
      // Reached when neither the attribute type nor any base has the property; the message names
      // the attribute type, not the last type searched.
      throw new InvalidOperationException($"No property {name} on {UsedConstructor.DeclaringType.FullName}");
    }
  }
}

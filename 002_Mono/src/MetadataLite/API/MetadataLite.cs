/*
 * Defines the small metadata model the value presentation works on: types, members, parameters and
 * custom attributes, each naming itself and listing its attributes. The extension helpers answer
 * common questions over it by exact full-name comparison or by walking BaseType up the hierarchy.
 * MethodSelectors builds name predicates for picking methods out of those lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using MetadataLite.JetMetadataLite;
using Mono.Debugging.Client.Values.Render;

namespace MetadataLite.API
{
  /// <summary>
  /// A metadata entity as the value model sees it: what it is named and which attributes it carries.
  /// </summary>
  public interface IMetadataEntityLite
  {
    /// <summary>
    /// The simple name, which ByName matches against for methods.
    /// </summary>
    string Name { get; }
    IReadOnlyList<IMetadataCustomAttributeLite> CustomAttributes { get; }
  }

  public interface IMetadataVisibilityFlagsOwner
  {
    bool IsPublic { get; }
  }

  public interface IMetadataTypeMemberLite : IMetadataEntityLite
  {
    IMetadataTypeLite DeclaringType { get; }
  }

  public interface IMetadataAssemblyLite
  {
    string FullName { get; }
  }

  public interface IMetadataTypeLite : IMetadataEntityLite
  {
    /// <summary>
    /// The helpers below identify types by this name alone, e.g. System.Object or
    /// System.Nullable`1, compared with case.
    /// </summary>
    string FullName { get; }
    string AssemblyQualifiedName { get; }
    [CanBeNull] IMetadataAssemblyLite Assembly { get; }
    /// <summary>
    /// Null ends the walk in GetMethodsThroughHierarchy.
    /// </summary>
    [CanBeNull] IMetadataTypeLite BaseType { get; }
    bool IsEnum { get; }
    bool IsValueType { get; }
    int GenericParameterCount { get; }
    /// <summary>
    /// Empty for an open definition, in which case FormatCSharp writes GenericParameterCount blank
    /// slots.
    /// </summary>
    IMetadataTypeLite[] GenericArguments { get; }
    IMetadataTypeLite GetGenericTypeDefinition();
    IMetadataTypeLite MakeGenericType(IMetadataTypeLite[] arguments);
    IReadOnlyList<IMetadataMethodLite> GetMethods();
    IReadOnlyList<IMetadataPropertyLite> GetProperties();
    IReadOnlyList<IMetadataFieldLite> GetFields();
    IReadOnlyList<(string, object)> GetEnumElements();
  }

  public interface IMetadataParameterLite
  {
    string Name { get; }
    IMetadataTypeLite Type { get; }
  }

  public interface IMetadataMethodLite : IMetadataTypeMemberLite, IMetadataVisibilityFlagsOwner
  {
    IMetadataTypeLite OwnerType { get; }
    bool IsStatic { get; }
    bool IsVirtual { get; }
    bool IsNewSlot { get; }
    bool IsConstructor { get; }
    bool IsGenericMethod { get; }
    bool IsGenericMethodDefinition { get; }
    IMetadataTypeLite[] GenericArguments { get; }
    IMetadataParameterLite[] Parameters { get; }
    IMetadataMethodLite GetGenericDefinition();
  }

  public interface IMetadataFieldLite : IMetadataTypeMemberLite, IMetadataVisibilityFlagsOwner
  {
    bool IsStatic { get; }
    IMetadataTypeLite Type { get; }
  }

  public interface IMetadataPropertyLite : IMetadataTypeMemberLite
  {
    [CanBeNull] IMetadataMethodLite Getter { get; }
  }

  /// <summary>
  /// Wraps one argument of a custom attribute, either passed to its constructor or set on a named
  /// member.
  /// </summary>
  public readonly struct MetadataAttributeValueLite
  {
    public MetadataAttributeValueLite(object value)
    {
      Value = value;
    }

    /// <summary>
    /// A primitive, a string, an <see cref="IMetadataTypeLite"/> for a type, or an array of these.
    /// </summary>
    public object Value { get; }
  }

  public class MetadataPropertyInitializationLite
  {
    public MetadataPropertyInitializationLite(IMetadataEntityLite property, MetadataAttributeValueLite value)
    {
      Property = property;
      Value = value;
    }

    public IMetadataEntityLite Property { get; }
    public MetadataAttributeValueLite Value { get; }
  }

  public interface IMetadataCustomAttributeLite
  {
    /// <summary>
    /// May be null, in which case HasCustomAttribute never matches that attribute.
    /// </summary>
    [CanBeNull] IMetadataMethodLite UsedConstructor { get; }
    IReadOnlyList<MetadataAttributeValueLite> ConstructorArguments { get; }
    IReadOnlyList<MetadataPropertyInitializationLite> InitializedProperties { get; }
  }

  public static class MetadataLiteEx
  {
    /// <summary>
    /// True when any attribute's constructor is declared on a type whose full name equals the given
    /// one exactly.
    /// </summary>
    public static bool HasCustomAttribute(this IMetadataEntityLite entity, string attributeFullName) =>
      entity.CustomAttributes.Any(attribute => attribute.UsedConstructor?.DeclaringType.FullName == attributeFullName);

    /// <summary>
    /// The state of the first DebuggerBrowsableAttribute among the known attributes, or null when
    /// there is none.
    /// </summary>
    public static DebuggerBrowsableState? GetDebuggerBrowsableState(this IMetadataEntityLite entity) =>
      entity.GetKnownAttributes().OfType<DebuggerBrowsableAttribute>().FirstOrDefault()?.State;

    /// <summary>
    /// Non-public members pass only when the options ask for them.
    /// </summary>
    public static bool AllowedByVisibility(this IMetadataVisibilityFlagsOwner owner, IPresentationOptions options) => owner.IsPublic || options.NonPublicMembers;

    public static bool IsObject(this IMetadataTypeLite type) => type.FullName == "System.Object";
    public static bool IsValueTypeClass(this IMetadataTypeLite type) => type.FullName == "System.ValueType";
    public static bool IsBoolean(this IMetadataTypeLite type) => type.FullName == "System.Boolean";
    /// <summary>
    /// The count is tested first, so GetGenericTypeDefinition is only called on types with exactly
    /// one generic parameter.
    /// </summary>
    public static bool IsNullable(this IMetadataTypeLite type) => type.GenericParameterCount == 1 && type.GetGenericTypeDefinition().FullName == "System.Nullable`1";

    /// <summary>
    /// The methods of the type and of its bases, most derived first.
    /// </summary>
    public static IEnumerable<IMetadataMethodLite> GetMethodsThroughHierarchy(this IMetadataTypeLite type)
    {
      // Walks BaseType until it is null, yielding lazily. Nothing is filtered, so a caller looking
      // for the nearest match can take the first hit.
      for (var current = type; current != null; current = current.BaseType)
        foreach (var method in current.GetMethods())
          yield return method;
    }

    /// <summary>
    /// Whether this virtual method overrides (rather than hides with a new slot) a method like the given base one.
    /// </summary>
    public static bool CanOverrideByFlags(this IMetadataMethodLite method, IMetadataMethodLite baseMethod) =>
      method.IsVirtual && !method.IsNewSlot && baseMethod.IsVirtual && method.IsStatic == baseMethod.IsStatic;
  }
}

namespace MetadataLite.API.Selectors
{
  public static class MethodSelectors
  {
    /// <summary>
    /// The new modifier marks that this field hides the ToString method inherited from object. It
    /// holds a predicate, not the method.
    /// </summary>
    public new static readonly Func<IMetadataMethodLite, bool> ToString = ByName("ToString");
    public static readonly Func<IMetadataMethodLite, bool> TargetDebuggingHelper_GetMscorlibLocation = ByName("GetMscorlibLocation");

    /// <summary>
    /// Matches by exact, case-sensitive name only, so every overload of that name is selected.
    /// </summary>
    public static Func<IMetadataMethodLite, bool> ByName(string name) => method => method.Name == name;
  }
}

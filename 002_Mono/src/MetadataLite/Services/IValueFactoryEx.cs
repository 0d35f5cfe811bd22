/*
 * Extension helpers that create debuggee values from host data. `CreateArray` allocates a
 * single-dimensional array of the given element type and fills it slot by slot through the array's
 * primary role. `CreateSimple` maps a boxed primitive, string, decimal or null to the matching
 * factory creator.
 */
using System;
using JetBrains.Annotations;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using MetadataLite.API;

namespace MetadataLite.Services
{
  public static class IValueFactoryEx
  {
    public static TValue CreateArray<TValue>(this IValueFactory<TValue> factory, IStackFrame frame, IValueFetchOptions options, IValueRoleFactory<TValue> roleFactory, IMetadataTypeLite elementType,
      params TValue[] elements)
      where TValue : class
    {
      var array = factory.CreateSzArray(frame, options, elementType, elements.Length);
      var arrayRole = new SimpleValueReference<TValue>(array, frame, roleFactory).GetExactPrimaryRole<IArrayValueRole<TValue>>(options);
      // Each element is written with a one-element index array, so element 2 goes to index {2}.
      // With no elements, an empty array is returned.
      for (int i = 0; i < elements.Length; i++)
      {
        arrayRole.SetElement(elements[i], new [] { i });
      }

      return array;
    }

    public static TValue CreateSimple<TValue>([NotNull] this IValueFactory<TValue> factory, [NotNull] IStackFrame frame, [NotNull] IValueFetchOptions options, [CanBeNull] object o,
      [CanBeNull] IMetadataTypeLite objectType = default)
    {
      // A null value becomes a null reference, typed when `objectType` is given and untyped
      // otherwise.
      if (o == null)
      {
        if (objectType != null)
        {
          return factory.CreateNullReference(frame, options, objectType);
        }
        else
        {
          return factory.CreateNullReference(frame, options);
        }
      }

      // Type patterns match the exact boxed type, so values such as a boxed enum, another struct
      // or a class instance fall through to the default branch and throw `ArgumentException`.
      switch (o)
      {
        case bool _:
        case char _:
        case byte _:
        case sbyte _:
        case ushort _:
        case short _:
        case uint _:
        case int _:
        case ulong _:
        case long _:
        case float _:
        case double _:
        case nuint _:
        case nint _:
          return factory.CreatePrimitive(frame, options, o);
        case string s:
          return factory.CreateString(frame, options, s);
        case decimal d:
          return factory.CreateDecimal(frame, options, d);
        default:
          throw new ArgumentException($"Value {o} of type {o.GetType()} is not supported");
      }
    }
  }
}

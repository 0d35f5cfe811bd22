/*
 * Adds a `CallMethod` overload that derives the method's generic arguments itself and then
 * forwards to the invocator's full `CallMethod`.
 */
using System;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using MetadataLite.API;

namespace MetadataLite.Services
{
  public static class IMetadataLiteInvocatorEx
  {
    public static TValue CallMethod<TValue>(this IMetadataLiteInvocator<TValue> invocator, IStackFrame frame, IValueFetchOptions options,
      IMetadataTypeLite constructedType,
      IMetadataMethodLite method, TValue thisObject, params TValue[] arguments)
    {
      IMetadataTypeLite[] methodGenericArguments;
      if (method.IsGenericMethod)
      {
        // An open generic definition has no concrete type arguments to pass, so it is rejected.
        // Instantiated generic methods supply their own `GenericArguments`, and non-generic
        // methods get an empty array.
        if (method.IsGenericMethodDefinition)
        {
          throw new InvalidOperationException("Generic method must have generic arguments. Use .MakeGenericMethod() to create instantiated method");
        }
        methodGenericArguments = method.GenericArguments;
      }
      else
      {
        methodGenericArguments = Array.Empty<IMetadataTypeLite>();
      }

      return invocator.CallMethod(frame, options, constructedType, method, methodGenericArguments, thisObject, arguments);
    }
  }
}

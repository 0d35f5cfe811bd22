using MetadataLite.API;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;

namespace MetadataLite.Services
{
  /// <summary>
  /// Makes values in the debuggee.
  /// </summary>
  public interface IValueFactory<TValue>
  {
    TValue CreatePrimitive(IStackFrame frame, IValueFetchOptions options, object value);
    TValue CreateString(IStackFrame frame, IValueFetchOptions options, string value);
    TValue CreateDecimal(IStackFrame frame, IValueFetchOptions options, decimal value);
    TValue CreateNullReference(IStackFrame frame, IValueFetchOptions options);
    TValue CreateNullReference(IStackFrame frame, IValueFetchOptions options, IMetadataTypeLite type);
    TValue CreateSzArray(IStackFrame frame, IValueFetchOptions options, IMetadataTypeLite elementType, int length);
  }

  /// <summary>
  /// Calls methods in the debuggee; a constructor called with no this object makes a new object.
  /// </summary>
  public interface IMetadataLiteInvocator<TValue>
  {
    TValue CallMethod(IStackFrame frame, IValueFetchOptions options, IMetadataTypeLite constructedType, IMetadataMethodLite method,
      IMetadataTypeLite[] methodGenericArguments, TValue thisObject, params TValue[] arguments);
  }
}

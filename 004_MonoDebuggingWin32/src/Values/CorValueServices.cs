/*
 * Makes debuggee values and calls debuggee methods through the evaluator of a frame's evaluation
 * context. The extension methods turn a stack frame into a CorEvaluationContext and a lite type
 * back into its metadata type. CorValueFactory builds primitives, strings, nulls and arrays
 * directly. It makes decimals by calling their constructor through the invocator.
 * CorMetadataLiteInvocator turns a lite method into a function of the module of its constructed
 * type, with the type's and method's generic arguments, and runs it through the session.
 */
using System;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using MetadataLite.API;
using MetadataLite.JetMetadataLite;
using MetadataLite.Services;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.Values
{
  public static class CorValueServicesEx
  {
    /// <summary>
    /// The frame's evaluation context under the session's evaluation options with the fetch options applied.
    /// </summary>
    public static CorEvaluationContext CorContext(this IStackFrame frame, IValueFetchOptions options)
    {
      // Works only for frames of a CorDebuggerSession; any other session throws
      // InvalidCastException.
      var session = (CorDebuggerSession) frame.DebuggerSession;
      // Options that are already evaluation options are used as they are. Otherwise the session's
      // evaluation options are applied to the fetch options.
      return (CorEvaluationContext) ((IStackFrameInternal) frame).CreateEvaluationContext(options is IEvaluationOptions evaluationOptions ? evaluationOptions : session.EvaluationOptions.Apply(options));
    }

    /// <summary>
    /// Only lite types that wrap metadata types are accepted; any other kind throws
    /// InvalidCastException.
    /// </summary>
    internal static IMetadataType Metadata(this IMetadataTypeLite type) => ((JetMetadataTypeLite) type).MetadataType;

    /// <summary>
    /// A primitive of the debuggee made by the evaluator, holding the host value.
    /// </summary>
    internal static ICorDebugValue NewPrimitive(this CorEvaluationContext context, object value)
    {
      // The element type comes from the host value's type: an int 5, for example, gives an I4
      // value that is then set to 5.
      HResultsEx.AssertSucceeded(context.Eval.CreateValue(value.GetType().ToElementType(), null, out var created), "ICorDebugEval.CreateValue");
      created.QIStrong<ICorDebugGenericValue>().SetValue(value);
      return created;
    }
  }

  /// <summary>
  /// Values made in the frame's app domain through the evaluator.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorValueFactory : IValueFactory<ICorValue>
  {
    private readonly CorDebuggerSession mySession;
    private readonly IMetadataLiteInvocator<ICorValue> myInvocator;

    public CorValueFactory(CorDebuggerSession session, IMetadataLiteInvocator<ICorValue> invocator)
    {
      mySession = session;
      myInvocator = invocator;
    }

    public ICorValue CreatePrimitive(IStackFrame frame, IValueFetchOptions options, object value) => SimpleCorValue.Create(frame.CorContext(options).NewPrimitive(value));

    public ICorValue CreateString(IStackFrame frame, IValueFetchOptions options, string value)
    {
      return SimpleCorValue.Create(mySession.NewString(frame.CorContext(options), value));
    }

    /// <summary>
    /// A decimal made by its constructor from the parts of its bits.
    /// </summary>
    public ICorValue CreateDecimal(IStackFrame frame, IValueFetchOptions options, decimal value)
    {
      // GetBits gives the three 32-bit parts of the 96-bit integer, then a word with the scale in
      // bits 16 to 23 and the sign in bit 31. For 1.5m that is {15, 0, 0, 0x00010000}, so the
      // constructor gets (15, 0, 0, false, 1).
      var bits = decimal.GetBits(value);
      var context = frame.CorContext(options);
      var decimalType = mySession.TypeUniverse.GetTypeByAssemblyQualifiedName(frame, (IMetadataClassType) TypeNamesUtil.ParseTypeName("System.Decimal"));
      // Single throws unless exactly one instance constructor takes (int, int, int, bool, byte).
      var constructor = decimalType.GetMethods().Single(method => method.IsConstructor && !method.IsStatic && method.Parameters.Select(parameter => parameter.Type.FullName)
        .SequenceEqual(new[] {"System.Int32", "System.Int32", "System.Int32", "System.Boolean", "System.Byte"}));
      // A negative decimal sets bit 31, so bits[3] is below zero. Shifting by 16 and casting to
      // byte keeps only the scale.
      var arguments = new object[] {bits[0], bits[1], bits[2], bits[3] < 0, (byte) (bits[3] >> 16)}.Select(part => SimpleCorValue.Create(context.NewPrimitive(part))).ToArray<ICorValue>();
      // A null this makes the invocator build a new decimal with the constructor.
      return myInvocator.CallMethod(frame, options, decimalType, constructor, new IMetadataTypeLite[0], null, arguments);
    }

    public ICorValue CreateNullReference(IStackFrame frame, IValueFetchOptions options)
    {
      // A null object reference that has no particular class.
      HResultsEx.AssertSucceeded(frame.CorContext(options).Eval.CreateValue(CorElementType.ELEMENT_TYPE_CLASS, null, out var value), "ICorDebugEval.CreateValue");
      return SimpleCorValue.Create(value);
    }

    public ICorValue CreateNullReference(IStackFrame frame, IValueFetchOptions options, IMetadataTypeLite type)
    {
      var context = frame.CorContext(options);
      // The type must have no unsubstituted generic parameters, since this overload passes no
      // generic arguments.
      var corType = CorMetadataUtil.ConstructCorType(type.Metadata(), context);
      HResultsEx.AssertSucceeded(context.Eval.QIStrong<ICorDebugEval2>().CreateValueForType(corType, out var value), "ICorDebugEval2.CreateValueForType");
      return SimpleCorValue.Create(value);
    }

    public ICorValue CreateSzArray(IStackFrame frame, IValueFetchOptions options, IMetadataTypeLite elementType, int length)
    {
      var context = frame.CorContext(options);
      // An array of the given length whose element type is made in the frame's app domain.
      return SimpleCorValue.Create(mySession.NewParametrizedArray(context, CorMetadataUtil.ConstructCorType(elementType.Metadata(), context), length));
    }
  }

  /// <summary>
  /// Calls of lite methods on the debuggee's values through the evaluator; a constructor called without this makes a new object.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorMetadataLiteInvocator : IMetadataLiteInvocator<ICorValue>
  {
    private readonly CorDebuggerSession mySession;

    public CorMetadataLiteInvocator(CorDebuggerSession session)
    {
      mySession = session;
    }

    public ICorValue CallMethod(IStackFrame frame, IValueFetchOptions options, IMetadataTypeLite constructedType, IMetadataMethodLite method, IMetadataTypeLite[] methodGenericArguments,
      ICorValue thisObject, params ICorValue[] arguments)
    {
      var context = frame.CorContext(options);
      var corType = CorMetadataUtil.ConstructCorType(constructedType.Metadata(), context);
      // For an array or primitive type, the module is the one of the class found by its name.
      var module = CorMetadataUtil.GetCorTypeModule(corType, mySession, context.AppDomain);
      // The method's token must belong to the module of the constructed type's class.
      var function = module.GetFunctionFromToken(((JetMethodLite) method).Method.Token.Value);
      // The class's type arguments come before the method's. For List<int>.ConvertAll<string> that
      // gives [int, string].
      var typeArguments = corType.TypeParameters(false).Concat(methodGenericArguments.Select(argument => CorMetadataUtil.ConstructCorType(argument.Metadata(), context))).ToArray();
      // An instance call passes this as its first argument.
      var values = (thisObject == null ? arguments : arguments.Prepend(thisObject)).Select(argument => argument.Value).ToArray();
      var thread = mySession.GetThread(context.Thread);
      // A constructor called without this makes a new object. Called with this, it runs like an
      // ordinary call on that value.
      CorCall call = thisObject == null && method.IsConstructor
        ? new CorParameterizedConstructorMethodCall(mySession, function, typeArguments, values, thread, options, context.Eval)
        : new CorParameterizedMethodCall(mySession, function, typeArguments, values, thread, options, context.Eval);
      return SimpleCorValue.Create(mySession.RuntimeInvoke(context, call));
    }
  }
}

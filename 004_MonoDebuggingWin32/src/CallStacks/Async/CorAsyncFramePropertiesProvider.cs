/*
 * Computes display properties for async frames, which stand for suspended state machines rather
 * than real stack frames. GetFrameProperties reads the state machine object, finds its MoveNext
 * method and, through the module's symbol reader, the kickoff method that started the async
 * operation. The await point derived from the machine's state gives the source location, and the
 * kickoff method gives the name and declaring type. GetFrameRange instead resolves the frame's own
 * function and returns the span of its sequence points.
 */
using System;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Ranges;
using Debugger.Common.Utils;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl.CustomDebugInformation;
using JetBrains.Metadata.Utils.CodeTextWriter;
using JetBrains.Util;
using MetadataLite.JetMetadataLite;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.CallStacks.Async;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.CallStacks.Async
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorAsyncFramePropertiesProvider : IStackFramePropertiesProvider<ICorDebugFrame>
  {
    private readonly CorExternalCodeInfoProvider myExternalCodeInfoProvider;

    public CorDebuggerSession Session { get; }

    public CorAsyncFramePropertiesProvider(CorDebuggerSession session, CorExternalCodeInfoProvider externalCodeInfoProvider)
    {
      Session = session;
      myExternalCodeInfoProvider = externalCodeInfoProvider;
    }

    public bool IsApplicable(IStackFrame<ICorDebugFrame> frame)
    {
      return frame is AsyncStackFrame<ICorDebugFrame>;
    }

    public IStackFrameProperties GetFrameProperties(IStackFrame<ICorDebugFrame> frame, FramePropertiesCalculationOptions options)
    {
      AsyncStackFrame<ICorDebugFrame> asyncFrame = (AsyncStackFrame<ICorDebugFrame>) frame;

      int startLine = 0;
      int startColumn = 0;
      int endLine = 0;
      int endColumn = 0;
      IManagedSymbolUrl sourceFileUrl = null;
      uint offset = 0;
      string name = "";
      string typeSignature = "";
      string typeNamespace = "";
      string moduleName = "";
      StackFrameOrigin origin = StackFrameOrigin.User;

      // The token of the frame's function is reported as is, even when the rest of the lookup
      // fails.
      frame.Frame.TryGetFunctionToken(out uint token);

      AsyncStateMachineHolder<ICorValue> holder = (AsyncStateMachineHolder<ICorValue>) asyncFrame.AsyncStateMachineHolder;

      var stateMachineReference = holder.StateMachine;
      // Target invocation is disabled for this first read, so it runs no debuggee code; a null
      // result leaves all defaults in place.
      IObjectValueRole<ICorValue> stateMachine = stateMachineReference.AsObjectNoThrow(frame.DebuggerSession.EvaluationOptions.WithOverridden(fetchOptions => fetchOptions.AllowTargetInvoke = false));

      if (stateMachine != null)
      {
        var stateMachineClassType = (((stateMachine.Type as JetMetadataTypeLite)?.MetadataType) as IMetadataClassType);
        // MoveNext is found by name on the state machine's metadata class; its token then indexes
        // both the symbol reader and the runtime module.
        var moveNextMethod = stateMachineClassType?.Type.GetMethods().FirstOrDefault(candidateMethod => candidateMethod.Name == "MoveNext");
        if (moveNextMethod != null)
        {
          var function = frame.Frame.GetFunctionSafe();
          if (function != null)
          {
            var corModule = function.GetModule();
            moduleName = corModule.GetName();

            // Reader and module come from the function of the frame, not from the state machine's
            // type.
            var reader = Session.GetReaderForModule(corModule, options.CanGetDebugInfoFromHost);
            var method = reader?.GetMethod(moveNextMethod.Token.Value);
            if(method != null)
            {
              // Only a method with async stepping information gets filled in; otherwise defaults
              // are returned, whereas a missing kickoff token, metadata or kickoff method below
              // returns null.
              var asyncMethod = method.AsyncMethodSteppingInformation;
              if (asyncMethod != null)
              {
                var kickoffMethodToken = method.KickoffMethod;
                if (kickoffMethodToken == null)
                {
                  return null;
                }

                var metadata = Session.GetMetadataForModule(corModule);
                if (metadata == null)
                {
                  return null;
                }

                var kickoffMethod =
                  metadata.GetMethodFromToken(new MetadataToken(kickoffMethodToken.Value)).Method;
                if (kickoffMethod == null)
                {
                  return null;
                }

                int offsetToSearch = 0;
                var corCode =
                  corModule.GetFunctionFromToken(moveNextMethod.Token.Value)
                    .GetILCode();
                if (corCode != null)
                {
                  // Maps the suspended state to the IL offset of the matching await; without IL
                  // code the search starts at offset 0.
                  offsetToSearch = AsyncUtils.GetAwaitILOffset(holder.State, asyncMethod, corCode);
                }

                var sequencePoint = method.GetSequencePoint((uint) offsetToSearch, true);
                if (sequencePoint != null)
                {
                  startLine = sequencePoint.StartLine;
                  startColumn = sequencePoint.StartColumn;
                  endLine = sequencePoint.EndLine;
                  endColumn = sequencePoint.EndColumn;

                  sourceFileUrl = sequencePoint.Document.Url;
                  offset = (uint) sequencePoint.Offset;

                  // The origin considers whether the kickoff method, not MoveNext, is hidden from
                  // the debugger.
                  bool hasDebuggerHidden = kickoffMethod.IsDebuggerHidden(Session);
                  origin = frame.Frame.GetFrameOrigin(sequencePoint, hasDebuggerHidden, myExternalCodeInfoProvider);
                }

                // Unlike the earlier read, this one allows full invokes; the evaluated value feeds
                // both the generic arguments of the name and the exact type below.
                var stateMachineEvaluatedValue = stateMachineReference.GetValue(Session.EvaluationOptions.AllowFullInvokes(true)).Value;
                name = FormatMethodWithGenericArguments(Session, kickoffMethod,
                  Session.Adapter.GetAsyncMethodGenericTypesFromStateMachine(kickoffMethod,
                    stateMachineEvaluatedValue));
                var type = stateMachineEvaluatedValue?.GetExactType().GetMetadataType(Session);
                var classType = type as IMetadataClassType;
                if (classType != null)
                {
                  // The exact type's generic arguments are cut by the kickoff method's
                  // type-parameter count and applied to the state machine's declaring type: with
                  // arguments [int, string] and one method type parameter, the result is the
                  // declaring type over [int].
                  type = MetadataTypeFactory.CreateClassType(classType.Type.DeclaringType,
                                         DropSuffix(MetadataUtil.GetGenericArgumentsForType(type), kickoffMethod.TypeParameters.Length),
                                         null, false);
                }

                typeSignature = type.RenderToCSharp(fullyQualify: true);
                var typeClassType = type as IMetadataClassType;
                if (typeClassType != null)
                {
                  typeNamespace = typeClassType.Type.NamespaceName;
                }
              }
            }
          }
        }
      }

      SourceLocation location = new SourceLocation(name, sourceFileUrl, startLine, startColumn, endLine, endColumn);
      // Defaults reach this point whenever a lookup above failed, so such frames still show with
      // an empty name, user origin and no source file.
      return new StackFrameProperties(origin, location, offset, 
        language: "", 
        subOffsetAvailable: true, 
        isExternalCode: false, 
        isUserUnhandledExceptionHandler: false, 
        hasDebuggingInformation: true, 
        moduleName: moduleName,
        name: name,
        typeSignature: typeSignature, 
        typeNamespace: typeNamespace, 
        kind: StackFrameKind.Unknown,
        isHidden: false,
        functionToken: token);
    }

    /// <summary>
    /// Renders short type names: a method Run with arguments int and string becomes Run&lt;int,
    /// string&gt;; an empty list gives the bare name.
    /// </summary>
    private static string FormatMethodWithGenericArguments(CorDebuggerSession session, IMetadataMethod method, 
      System.Collections.Generic.List<ICorDebugType> genericArguments)
    {
      if (genericArguments.IsEmpty())
        return method.Name;

      return method.Name + "<" + string.Join(", ",
        genericArguments.Select(type => type.GetMetadataType(session).RenderToCSharp(fullyQualify: false))) + ">";
    }

    /// <summary>
    /// Keeps the leading elements: a three-element array with suffix length 1 yields its first two;
    /// a suffix longer than the array throws.
    /// </summary>
    private static T[] DropSuffix<T>(T[] array, int suffixLength)
    {
      if (suffixLength > array.Length)
        throw new ArgumentOutOfRangeException("suffixLength should be less than or equal to Length");

      var result = new T[array.Length - suffixLength];
      Array.Copy(array, result, array.Length - suffixLength);
      return result;
    }

    /// <summary>
    /// Unlike GetFrameProperties, this uses the frame's own function token and symbols, returning
    /// null when either the function or its symbol method cannot be found.
    /// </summary>
    public PositionSpan? GetFrameRange(IStackFrame<ICorDebugFrame> frame, FramePropertiesCalculationOptions options)
    {
      var function = frame.Frame.GetFunctionSafe();
      if (function == null)
      {
        return null;
      }

      var corModule = function.GetModule();
      var token = function.GetToken();

      var reader = Session.GetReaderForModule(corModule, options.CanGetDebugInfoFromHost);
      IManagedSymbolMethod symbolsMethod = reader?.GetMethod(token);

      if (symbolsMethod != null)
      {
        return symbolsMethod.SequencePoints.GetMethodRange();
      }

      return null;
    }
  }
}

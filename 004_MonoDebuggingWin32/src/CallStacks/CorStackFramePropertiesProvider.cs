/*
 * Computes display properties for CorDebug stack frames (method, type, namespace, module, source
 * span, IP and origin) and the source range of a frame's method. GetFrameProperties forwards to
 * CreateFrameProperties, which branches on the frame type. Only managed frames consult module
 * metadata and the symbol reader. Only they get extra presentation through the two injected
 * members, which must be set before such a frame is handled. Native and internal frames get fixed
 * bracketed names. GetFrameRange reads the method's sequence points from the same symbol reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.Ranges;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.CodeTextWriter;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.Utils;
using SharpGen.Runtime;

namespace Mono.Debugging.Win32.CallStacks
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorStackFramePropertiesProvider :
    IStackFramePropertiesProvider<ICorDebugFrame>
  {
    private readonly CorDebuggerSession mySession;
    private readonly CorExternalCodeInfoProvider myExternalCodeInfoProvider;

    /// <summary>
    /// Set by injection after construction, not by the constructor; CreateFrameProperties reads it
    /// only for managed frames.
    /// </summary>
    [Injected]
    public PrioritizedMembersManager PrioritizedMembersManager { get; protected internal set; }

    [Injected]
    public IValueServicesFacade<ICorValue> ValueServicesFacade { get; protected internal set; }

    public CorStackFramePropertiesProvider(CorDebuggerSession session, CorExternalCodeInfoProvider externalCodeInfoProvider)
    {
      mySession = session;
      myExternalCodeInfoProvider = externalCodeInfoProvider;
    }

    /// <summary>
    /// Returns false for any other implementation of the frame interface.
    /// </summary>
    public bool IsApplicable(IStackFrame<ICorDebugFrame> frame)
    {
      return frame is StackFrame<ICorDebugFrame>;
    }

    public IStackFrameProperties GetFrameProperties(
      IStackFrame<ICorDebugFrame> frame,
      FramePropertiesCalculationOptions options)
    {
      return CreateFrameProperties(mySession, frame, frame.Index, options.CanGetDebugInfoFromHost, options.ForGetExternalReader);
    }

    /// <summary>
    /// The defaults below are what non-managed frames keep. For example, "[Unknown]" remains for
    /// frames in the default case and for internal frames whose stub type is not listed.
    /// hasDebugInformation is never changed.
    /// </summary>
    private StackFrameProperties CreateFrameProperties([NotNull] CorDebuggerSession session, IStackFrame<ICorDebugFrame> stackFrame, int index, bool canGetDebugInfoFromHost, bool forceGetExternalReader = false)
    {
      ICorDebugFrame corFrame = stackFrame.Frame;
      var ip = 0u;
      var sourceFile = (Debugger.Common.ManagedSymbols.IManagedSymbolUrl) null;
      var startLine = 0;
      var endLine = 0;
      var startColumn = 0;
      var endColumn = 0;
      var methodName = "[Unknown]";
      var languageName = "";
      var moduleName = "";
      var typeName = "";
      var namespaceName = "";
      var isExternalCode = false;
      var hiddenFrame = false;
      var origin = StackFrameOrigin.External;
      var hasDebugInformation = true;
      var isInsideAsyncFunctionMain = false;
      var isInsideAsyncFunctionMoveNext = false;
      ICorDebugModule module = null;
      // The Try result is not checked; functionToken is passed to the properties as it comes back.
      corFrame.TryGetFunctionToken(out var functionToken);
      var frameKind = StackFrameKind.Other;
      switch (corFrame.GetFrameType())
      {
        case ICorDebugFrameEx.CorFrameType.MANAGED:
        {
          frameKind = StackFrameKind.Managed;
          var corFunction = corFrame.GetFunction();
          var corDebugModule = ICorDebugFunctionEx.GetModule(corFunction);
          moduleName = corDebugModule.GetName();
          // The token of the executing method; it is replaced by the kickoff method's token below,
          // so a state machine frame is named after the method it came from.
          corFunction.GetToken(out var methodDefinitionToken).AssertSucceeded("corFunction.GetToken(&mdMethodDef)");
          // Without module metadata, a managed frame keeps "[Unknown]" and no source location, but
          // still gets its module name and the "Managed" language.
          var internalsForModule = session.GetMetadataForModule(corDebugModule);
          if (internalsForModule != null)
          {
            var readerForModule = session.GetReaderForModule(corDebugModule, canGetDebugInfoFromHost);
            if (readerForModule != null)
            {
              // A kickoff method in the symbols marks a generated state machine method. If
              // CorDebugUtil recognizes a MoveNext method, the Main flag is set; otherwise the
              // MoveNext flag is set. Only the MoveNext flag appends "()+MoveNext" to the name.
              var kickoffMethod = readerForModule.GetMethod(methodDefinitionToken)?.KickoffMethod;
              if (kickoffMethod.HasValue)
              {
                if (CorDebugUtil.IsStateMachineMoveNextMethod(corFunction, session))
                {
                  isInsideAsyncFunctionMain = true;
                }
                else
                {
                  isInsideAsyncFunctionMoveNext = true;
                }
                methodDefinitionToken = kickoffMethod.Value;
              }
            }
            var corMethod = internalsForModule.GetMethodFromToken(new MetadataToken(methodDefinitionToken));
            // Throws instead of returning partial properties when the token, possibly the kickoff
            // one, is absent from the module metadata.
            if (corMethod == null)
              throw new InvalidOperationException($"Method with token {methodDefinitionToken} is not found in module {internalsForModule}");
            var method = corMethod.Method;
            // Generic arguments come from the live frame, so the name shows the concrete
            // instantiation, such as Foo<int>.
            var methodGenericTypes = session.Adapter.GetMethodGenericTypes(method, corFrame);
            methodName = FormatMethodWithGenericArguments(session, method, methodGenericTypes);
            if (isInsideAsyncFunctionMoveNext)
              methodName += "()+MoveNext";
            var type = session.Adapter.GetEnclosingTypeForILFrame(corFunction, corFrame).GetMetadataType(session);
            // The non-short-circuit | combines both async flags before the && type test. For async
            // frames, the generated nested type is replaced by its declaring type. The nested
            // type's trailing generic arguments belong to the method, so they are dropped. With
            // arguments [T, U] and one method generic argument, only [T] is kept.
            if (isInsideAsyncFunctionMoveNext | isInsideAsyncFunctionMain && type is IMetadataClassType metadataClassType)
              if (metadataClassType.Type.DeclaringType == null)
                session.Logger.Warn("Async function declaringType (" + metadataClassType.RenderToCSharp() + ") has declaringType == null");
              else
              {
                var genericArguments = type.GetGenericArgumentsForType();
                type = MetadataTypeFactory.CreateClassType(metadataClassType.Type.DeclaringType, genericArguments.Take(genericArguments.Length - methodGenericTypes.Count).ToArray(), null, false);
              }
            typeName = type.RenderToCSharp(true);
            if (type is IMetadataClassType classType)
              namespaceName = classType.Type.NamespaceName;
            // index == 0 tells GetSequencePoint that this is the top frame of the stack.
            var sequencePoint = corFrame.GetSequencePoint(index == 0, session, canGetDebugInfoFromHost, true, forceGetExternalReader);
            // Without a sequence point, the source fields, ip, module, hiddenFrame and origin keep
            // their defaults, so origin stays External.
            if (sequencePoint != null)
            {
              startLine = sequencePoint.StartLine;
              startColumn = sequencePoint.StartColumn;
              endLine = sequencePoint.EndLine;
              endColumn = sequencePoint.EndColumn;
              sourceFile = sequencePoint.Document.Url;
              ip = (uint) sequencePoint.Offset;
              module = ICorDebugFunctionEx.GetModule(corFrame.GetFunction());
              // The DebuggerHidden attribute on the method marks the frame hidden, and that flag
              // also feeds the origin calculation.
              hiddenFrame = Mono.Debugging.Utils.MetadataUtil.HasAttributeOfTypes(method, typeof (System.Diagnostics.DebuggerHiddenAttribute));
              origin = corFrame.GetFrameOrigin(sequencePoint, hiddenFrame, myExternalCodeInfoProvider);
            }
          }
          languageName = "Managed";
          isExternalCode = true;
          break;
        }
        case ICorDebugFrameEx.CorFrameType.NATIVE:
          origin = StackFrameOrigin.External;
          (corFrame as ComObject).QueryInterface<ICorDebugNativeFrame>().GetIP(out ip).AssertSucceeded("Com.QueryInteface<ICorDebugNativeFrame>(frame).GetIP(&address)");
          methodName = "[Native frame]";
          languageName = "Native";
          break;
        case ICorDebugFrameEx.CorFrameType.INTERNAL:
          origin = StackFrameOrigin.External;
          var internalFrameType = CorDebugInternalFrameType.STUBFRAME_NONE;
          (corFrame as ComObject).QueryInterface<ICorDebugInternalFrame>().GetFrameType(out internalFrameType).AssertSucceeded("Com.QueryInteface<ICorDebugInternalFrame>(frame).GetFrameType(&internalFrameType)");
          // Stub types not listed here keep "[Unknown]" as the method name.
          switch (internalFrameType)
          {
            case CorDebugInternalFrameType.STUBFRAME_M2U:
              methodName = "[Managed to Native Transition]";
              break;
            case CorDebugInternalFrameType.STUBFRAME_U2M:
              methodName = "[Native to Managed Transition]";
              break;
            case CorDebugInternalFrameType.STUBFRAME_LIGHTWEIGHT_FUNCTION:
              methodName = "[Lightweight Method Call]";
              break;
            case CorDebugInternalFrameType.STUBFRAME_APPDOMAIN_TRANSITION:
              methodName = "[Application Domain Transition]";
              break;
            case CorDebugInternalFrameType.STUBFRAME_FUNC_EVAL:
              methodName = "[Function Evaluation]";
              break;
          }
          break;
        default:
          origin = StackFrameOrigin.External;
          break;
      }
      var sourceLocation = new SourceLocation(methodName, sourceFile, startLine, startColumn, endLine, endColumn, null);
      // subOffsetAvailable is always true and isUserUnhandledExceptionHandler is always false; the
      // async flags are set through the initializer.
      var properties = new StackFrameProperties(origin, sourceLocation, ip, languageName, subOffsetAvailable: true, isExternalCode, isUserUnhandledExceptionHandler: false, hasDebugInformation, moduleName, methodName, typeName, namespaceName, frameKind, hiddenFrame, functionToken) {IsInsideAsyncFunctionMain = isInsideAsyncFunctionMain, IsInsideAsyncFunctionMoveNext = isInsideAsyncFunctionMoveNext};
      if (frameKind == StackFrameKind.Managed)
      {
        // The frame must also implement IStackFrameInternal, because the cast throws otherwise.
        properties.ExtraPresentation = FrameValuesUtil.GetFrameExtraPresentation((IStackFrameInternal) stackFrame, PrioritizedMembersManager, ValueServicesFacade);
      }
      return properties;
    }

    /// <summary>
    /// For example, method Select with type arguments int and string gives "Select&lt;int,
    /// string&gt;", and an empty list gives just the name. Each argument's text comes from
    /// RenderToCSharp.
    /// </summary>
    private static string FormatMethodWithGenericArguments(CorDebuggerSession session, IMetadataMethod method, List<ICorDebugType> genericArguments)
    {
      return genericArguments.IsEmpty() ? method.Name : method.Name + "<" + string.Join(", ", genericArguments.Select(
        type => type.GetMetadataType(session).RenderToCSharp()))
        + ">";
    }

    /// <summary>
    /// Returns null when the frame has no function, the module has no reader, or the symbols lack
    /// the method. The function's own token is used here, with no kickoff substitution.
    /// </summary>
    public PositionSpan? GetFrameRange(IStackFrame<ICorDebugFrame> frame, FramePropertiesCalculationOptions options)
    {
      var function = frame.Frame.GetFunctionSafe();
      if (function == null) return null;
      var module = ICorDebugFunctionEx.GetModule(function);
      var token = function.GetToken();
      var readerForModule = mySession.GetReaderForModule(module, options.CanGetDebugInfoFromHost);
      var managedSymbolMethod = readerForModule?.GetMethod(token);
      return managedSymbolMethod != null ? managedSymbolMethod.SequencePoints.GetMethodRange() : null;
    }
  }
}

/*
 * Runs compiled expression IL through ILCodeInterpreter against a paused soft-debugger frame. Each
 * call builds a fresh SoftInterpreterContext from the frame, options, metadata loader and session
 * services, and disposes it when the call ends. The kind of execution data picks the interpreter
 * entry. Method data runs in a context method, and its local count is read from that method's
 * compiled body. Type data runs against a given this object with a local count of zero. A null
 * interpreter result is replaced by the frame domain's void value.
 */
using System;
using System.Runtime.CompilerServices;
using Debugger.Common;
using Debugger.Common.MetadataAndPdb;
using JetBrains.Metadata.Access;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Soft.CallStacks;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;
using Mono.Debugging.Soft.SyntheticVariable;

namespace Mono.Debugging.Soft.Evaluation.NewGen.VirtualExecution;

[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftILCodeExecutor : IILCodeExecutor<Value>
{
  private readonly IUserObjects<Value> myUserObjects;
  private readonly SoftDebuggerAppDomainsManager myAppDomainsManager;
  private readonly ILogger myLogger;
  private readonly SoftSyntheticVariableManager mySyntheticVariablesSupport;

  public SoftILCodeExecutor(
    IUserObjects<Value> userObjects,
    SoftDebuggerAppDomainsManager appDomainsManager,
    ILogger logger,
    SoftSyntheticVariableManager syntheticVariablesSupport)

  {
    myUserObjects = userObjects;
    myAppDomainsManager = appDomainsManager;
    myLogger = logger;
    mySyntheticVariablesSupport = syntheticVariablesSupport;
  }

  public Value ExecuteMethod(IStackFrame frame, ExecutionDataBase executionData, IEvaluationOptions options)
  {
    switch (executionData)
    {
      case MethodExecutionData methodExecutionData:
      {
        // Passes the context method's local variable count, read from its IL body by
        // GetLocalsCount; if that body can't be read, an internal error is thrown before any
        // context exists.
        using var interpreterContext = new SoftInterpreterContext(
          frame,
          options,
          ClrArithmetic.Instance,
          executionData.MetadataLoader,
          executionData.AdditionalAssemblyToLoad,
          GetLocalsCount(methodExecutionData),
          myUserObjects,
          myAppDomainsManager,
          myLogger,
          mySyntheticVariablesSupport);

        var interpreter = new ILCodeInterpreter<Value>(
          interpreterContext,
          executionData.MetadataLoader);

        return interpreter.ExecuteMethod(
          executionData.Method,
          executionData.MethodBody,
          methodExecutionData.ContextMethod) ?? frame.GetSoftFrame().Domain.VoidValue;
      }
      case TypeExecutionData<Value> typeExecutionData:
      {
        // Type context has no enclosing method to take locals from, so the locals count is fixed
        // at zero.
        using var interpreterContext = new SoftInterpreterContext(
          frame,
          options,
          ClrArithmetic.Instance,
          executionData.MetadataLoader,
          executionData.AdditionalAssemblyToLoad,
          localsCount: 0,
          myUserObjects,
          myAppDomainsManager,
          myLogger,
          mySyntheticVariablesSupport);

        var interpreter = new ILCodeInterpreter<Value>(
          interpreterContext,
          executionData.MetadataLoader);

        return interpreter.ExecuteMethodInTypeContext(
          executionData.Method,
          executionData.MethodBody,
          typeExecutionData.ThisObject) ?? frame.GetSoftFrame().Domain.VoidValue;
      }
      default:
        throw new ArgumentException(nameof(executionData));
    }
  }

  /// <summary>
  /// Reads the context method's local variable count from its PE image. The module must be a full
  /// assembly, the token must resolve to a method, and both a body reader and a body must exist.
  /// Each missing piece throws an internal interpreter error rather than returning a default.
  /// Example: a context method declaring three locals yields 3.
  /// </summary>
  private static int GetLocalsCount(MethodExecutionData methodExecutionData)
  {
    DebuggerModuleMetadata contextMethodDebuggerModule = methodExecutionData.ContextMethodDebuggerModule;

    if (!contextMethodDebuggerModule.IsFullAssembly)
      throw InterpreterErrors.InternalError("Module metadata doesn't contain PE header");

    var contextMethodContainingAssemblyMetadata = contextMethodDebuggerModule.MetadataAssembly;
    // The image body reader is disposed when this method returns, after the body has been read.
    using var imageBodyReader = contextMethodDebuggerModule.CreateImageBodyReader();
    // The stored token is cast to a metadata token and looked up in the module's own assembly
    // metadata.
    var contextMethodSpecification =
      contextMethodContainingAssemblyMetadata.Internals.GetMethodFromToken(
        (MetadataToken)methodExecutionData.ContextMethodToken);

    if (contextMethodSpecification == null)
    {
      throw InterpreterErrors.InternalError(
        $"Cannot find context method with token {methodExecutionData.ContextMethodToken}");
    }

    var contextMethodReader = imageBodyReader.Reader;

    if (contextMethodReader == null)
    {
      throw InterpreterErrors.InternalError(
        $"Cannot get image body reader for {contextMethodSpecification}");
    }

    var contextMethodBody = contextMethodReader.GetMethodBody(contextMethodSpecification.Method);

    if (contextMethodBody == null)
      throw InterpreterErrors.InternalError($"Cannot read body of context method {contextMethodSpecification}");

    return contextMethodBody.LocalVariables.Length;
  }
}

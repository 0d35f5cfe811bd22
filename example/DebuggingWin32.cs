using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Debugger.Common;
using Debugger.Common.MetadataAndPdb;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using MetadataLite.Services;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32.HeapView;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Win32.Values;
using Mono.Debugging.Win32.RazorPathResolution;

namespace Example
{
  /// <summary>
  /// The ICorDebug back end's jobs over a target assembly loaded into this process as the debuggee, its session made by the container.
  /// </summary>
  public static class DebuggingWin32
  {
    private class Host : IExpressionRangeProvider, ISourceHashCheckerProvider, ITypeDebugInfoProvider, IRazorFilePathResolverManager, IStackWalkerFactory
    {
      public Task<IReadOnlyList<ExpressionCallSite>> GetExpressionListForRangeAsync(string filePath, int startLine, int startColumn, int endLine, int endColumn) =>
        Task.FromResult<IReadOnlyList<ExpressionCallSite>>(new ExpressionCallSite[0]);

      public bool? CheckHash(FileSystemPath path, byte[] checksum, bool logErrors) => null;
    }

    private static (IContainer Components, CorDebuggerSession Session, ICorDebugThread Thread) Start(Lifetime lifetime)
    {
      var builder = new ContainerBuilder();
      builder.RegisterComponents(typeof(GenericCoreClrDebuggerType), new[] {typeof(DebuggerType).Assembly, typeof(CorDebuggerSession).Assembly});
      builder.Register(_ => lifetime);
      builder.RegisterInstance(Logger.GetLogger(typeof(DebuggingWin32)));
      builder.RegisterInstance(new Host()).AsImplementedInterfaces();
      var components = builder.Build();
      lifetime.OnTermination(components.Dispose);
      var session = components.Resolve<CorDebuggerSession>();
      session.SetICorDebugProcess(ICorDebugProcess.Current);
      return (components, session, session.CorProcess.AddThread(System.Threading.Thread.CurrentThread));
    }

    private static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

    /// <summary>
    /// The session's frame of the method at the IL offset, entered with a new this, default arguments and locals.
    /// </summary>
    private static (StackFrame<ICorDebugFrame> Frame, MethodInfo Method) Enter(IContainer components, CorDebuggerSession session, ICorDebugThread thread, string dll, string typeAndMethod, int ilOffset)
    {
      var assembly = Assembly.LoadFrom(dll);
      var typeName = typeAndMethod.Substring(0, typeAndMethod.LastIndexOf('.'));
      var info = assembly.GetType(typeName).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
        .First(method => method.Name == typeAndMethod.Substring(typeName.Length + 1));
      var corFrame = thread.Enter(info, ilOffset, info.IsStatic ? null : Activator.CreateInstance(info.DeclaringType), info.GetParameters().Select(parameter => Default(parameter.ParameterType)).ToArray(),
        info.GetMethodBody().LocalVariables.Select(local => Default(local.LocalType)).ToArray());
      return (new StackFrame<ICorDebugFrame>(corFrame, 0, new CallStack(session.GetThread(thread)), session, null,
        components.Resolve<IEnumerable<IFrameValuesProvider<ICorDebugFrame>>>(), components.Resolve<IFramePhysicalAdapterFactory<ICorDebugFrame>>()), info);
    }

    private static string Present(IContainer components, IValueReference<ICorValue> reference) =>
      new ReferenceBasedValue<ICorValue>(reference, components.Resolve<IValueServicesFacade<ICorValue>>()).GetValuePresentation(PresentationOptions.Default).ToString();

    /// <summary>
    /// Stops in the method at the IL offset with default arguments and locals, evaluates the expression and prints its presentation.
    /// </summary>
    public static int Evaluate(string dll, string typeAndMethod, int ilOffset, string expression)
    {
      using var lifetime = new LifetimeDefinition();
      var (components, session, thread) = Start(lifetime.Lifetime);
      var (frame, info) = Enter(components, session, thread, dll, typeAndMethod, ilOffset);
      var corFrame = frame.Frame;
      var module = new DebuggerModuleMetadata(MetadataLoader.LoadFrom(FileSystemPath.Parse(dll)), File.ReadAllBytes(dll), true, FileSystemPath.Parse(dll));
      var symbols = session.GetReaderForModule(corFrame.GetFunction().GetModule());
      var options = session.EvaluationOptions;
      var result = components.Resolve<CSharpExpressionCompiler>().CompileExpression(frame,
        new MethodInfoForCompilation(module, info.MetadataToken, 1, ilOffset, null, symbols, symbols.GetMethod((uint) info.MetadataToken), new UserObjectInfo[0]), expression, options);
      if (result is FailedResult failed)
      {
        Console.WriteLine("error: " + failed.ErrorMessage);
        return 1;
      }
      var compiled = (SuccessResult) result;
      var generated = MetadataLoader.Load(compiled.Assembly);
      var method = ((IMetadataClassType) generated.Internals.GetTypeFromQualifiedName(compiled.TypeName, false)).Type.GetMethods().Single(candidate => candidate.Name == compiled.MethodName);
      using var bodies = generated.CreateImageBodyReader();
      var value = components.Resolve<CorILCodeExecutor>().ExecuteMethod(frame, new MethodExecutionData(new MetadataLoader(), method, bodies.GetMethodBody(method), compiled.Assembly, module, info.MetadataToken), options);
      Console.WriteLine(Present(components, new SimpleValueReference<ICorValue>(value, frame, components.Resolve<IValueRoleFactory<ICorValue>>(), expression)));
      return 0;
    }

    /// <summary>
    /// The frame's this, arguments and the locals in scope at the IL offset, each with its presentation.
    /// </summary>
    public static int Values(string dll, string typeAndMethod, int ilOffset)
    {
      using var lifetime = new LifetimeDefinition();
      var (components, session, thread) = Start(lifetime.Lifetime);
      var adapter = (CorFramePhysicalAdapter) ((IStackFrameInternal) Enter(components, session, thread, dll, typeAndMethod, ilOffset).Frame).PhysicalAdapter;
      foreach (var reference in new[] {adapter.GetThis()}.Where(self => self != null).Concat(adapter.GetArguments()).Concat(adapter.GetLocalVariables()))
        Console.WriteLine($"{reference.DefaultName} = {Present(components, reference)}");
      return 0;
    }

    /// <summary>
    /// Calls the static method with the integer arguments through the evaluator and prints the call's log text and its result.
    /// </summary>
    public static int Call(string dll, string typeAndMethod, int[] arguments)
    {
      using var lifetime = new LifetimeDefinition();
      var (components, session, thread) = Start(lifetime.Lifetime);
      var (frame, info) = Enter(components, session, thread, dll, typeAndMethod, 0);
      var values = arguments.Select(argument => components.Resolve<IValueFactory<ICorValue>>().CreatePrimitive(frame, session.EvaluationOptions, argument).Value).ToArray();
      var call = new CorParameterizedMethodCall(session, frame.Frame.GetFunction(), new ICorDebugType[0], values, session.GetThread(thread), session.EvaluationOptions, thread.CreateEval());
      Console.WriteLine(call.Description);
      Console.WriteLine(Present(components, new SimpleValueReference<ICorValue>(SimpleCorValue.Create(call.Invoke()), frame, components.Resolve<IValueRoleFactory<ICorValue>>())));
      return 0;
    }

    /// <summary>
    /// A string of the debuggee, pinned, read from its memory by the string layout: its length, contents and a substring.
    /// </summary>
    public static int HeapString(string text, int start, int length)
    {
      using var lifetime = new LifetimeDefinition();
      var (components, session, thread) = Start(lifetime.Lifetime);
      var corFrame = thread.Enter(typeof(string).GetMethod(nameof(string.IsNullOrEmpty)), 0, null, new object[] {new string(text.ToCharArray())}, new object[0]);
      ((ICorDebugILFrame) corFrame).GetArgument(0, out var value);
      using var pinned = value.GetPinnedValueCookie();
      var reference = new CorHeapValueReference(SimpleCorValue.Create(pinned.Value), components.Resolve<IValueRoleFactory<ICorValue>>());
      var process = session.CorProcess.QIStrong<ICorDebugProcess5>();
      process.GetTypeID(reference.ExactValueAddress, out var typeId);
      var role = new CorStringHeapRole(((CorTypeUniverse) session.TypeUniverse).GetReifiedType(value.GetExactType()), typeId, reference, process, session.EvaluationOptions);
      Console.WriteLine($"{reference.DefaultName}: length {role.Length}, \"{role.GetString()}\", [{start}, {start + length}) \"{role.GetSubstring(start, length)}\"");
      return 0;
    }
  }
}

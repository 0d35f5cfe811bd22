/*
 * This file drives the ICorDebug back end. Start builds the debugger's component container with
 * Host's services, binds the session to ICorDebugProcess.Current and ties the container's disposal
 * to the caller's lifetime. Each entry point then adds a thread to that process and pushes frames
 * on it by reflection, entering a method at an IL offset with a new this and default or null
 * arguments and locals. From those frames the entry points step, list frames and async frames,
 * read values, evaluate or call through the evaluator, bind breakpoints, remap an edited frame,
 * look up extension methods and thread names, and read a pinned string from the heap. Method,
 * Enter, EnterWithDefaults and Frame are the shared helpers that find the reflection method and
 * turn the entered frame into the session's stack frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Debugger.Common;
using Debugger.Common.EnC;
using Debugger.Common.MetadataAndPdb;
using Debugger.Common.Ranges;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Logging;
using MetadataLite.Services;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.Breakpoints;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CallStacks.Async;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Enc;
using Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32.HeapView;
using Mono.Debugging.Win32.RazorPathResolution;
using Mono.Debugging.Win32.Steppers.Impl;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Win32.Values;
using Mono.Debugging.Win32.VersionSupport;

namespace Example
{
  /// <summary>
  /// The ICorDebug back end's jobs over a target assembly loaded into this process as the debuggee.
  /// </summary>
  public static class DebuggingWin32
  {
    /// <summary>
    /// Covers every member kind declared on the type itself, public or not, static or instance.
    /// Inherited members are left out, which is why FieldOf walks the base types.
    /// </summary>
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>
    /// What the host hands in: no call sites of its own, and source hashes checked for real.
    /// </summary>
    private class Host : IExpressionRangeProvider, ISourceHashCheckerProvider, ITypeDebugInfoProvider, IRazorFilePathResolverManager, IStackWalkerFactory
    {
      /// <summary>
      /// No call sites are reported, whatever range is asked for.
      /// </summary>
      public Task<IReadOnlyList<ExpressionCallSite>> GetExpressionListForRangeAsync(string filePath, int startLine, int startColumn, int endLine, int endColumn) =>
        Task.FromResult<IReadOnlyList<ExpressionCallSite>>(new ExpressionCallSite[0]);

      /// <summary>
      /// A missing file gives false. A 20-byte checksum is compared with the SHA-1 of the whole
      /// file and any other length with its SHA-256, so a 32-byte checksum matches only the file's
      /// SHA-256.
      /// </summary>
      public bool? CheckHash(FileSystemPath path, byte[] checksum, bool logErrors) => path.ExistsFile &&
        (checksum.Length == 20 ? System.Security.Cryptography.SHA1.HashData(File.ReadAllBytes(path.FullPath)) : System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path.FullPath))).SequenceEqual(checksum);
    }

    /// <summary>
    /// Components come from the two debugger assemblies for the generic CoreCLR debugger kind. The
    /// lifetime and logger are registered as themselves and Host under every interface it
    /// implements, so components that need these services receive them.
    /// </summary>
    private static (CorDebuggerSession, IContainer) Start(Lifetime lifetime)
    {
      var builder = new ContainerBuilder();
      builder.RegisterComponents(typeof(GenericCoreClrDebuggerType), new[] {typeof(DebuggerType).Assembly, typeof(CorDebuggerSession).Assembly});
      builder.Register(_ => lifetime);
      builder.RegisterInstance(Logger.GetLogger(typeof(DebuggingWin32)));
      builder.RegisterInstance(new Host()).AsImplementedInterfaces();
      var components = builder.Build();
      // The container is disposed when the caller's lifetime ends, which the using on each entry
      // point's definition brings about on return.
      lifetime.OnTermination(components.Dispose);
      var session = components.Resolve<CorDebuggerSession>();
      // The entry points add their threads to this process through session.CorProcess.
      session.SetICorDebugProcess(ICorDebugProcess.Current);
      return (session, components);
    }

    /// <summary>
    /// Steps over the statement at the IL offset of the method, entered with default arguments and locals, and prints the values its calls returned.
    /// </summary>
    public static int ReturnValues(string dll, string typeAndMethod, int ilOffset)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, components) = Start(lifetime.Lifetime);
      var thread = session.CorProcess.AddThread(Thread.CurrentThread);
      var (frame, _) = EnterWithDefaults(components, session, thread, dll, typeAndMethod, ilOffset);
      // The additional locals are read after the step, so they include the values returned by
      // calls the step went over.
      session.StepOver(thread);
      foreach (var value in components.Resolve<IEnumerable<IAdditionalValuesProvider>>().SelectMany(provider => provider.GetAdditionalLocals(frame)))
      {
        // The cast expects each additional local to be a reference-based value over a return value
        // reference.
        var reference = (ReturnValueManager.ReturnValueReference) ((ReferenceBasedValue<ICorValue>) value).Reference;
        var returned = reference.GetValue(null).Value.Unwrap();
        // Strings print quoted and null references as null. Anything else prints its generic
        // value, empty when it has none, then its type name in parentheses, as in 3 followed by
        // the int type's name.
        var text = returned switch
        {
          ICorDebugStringValue characters => '"' + LpwstrHelper.GetString(characters.GetString, "The string cannot be read", true) + '"',
          ICorDebugReferenceValue nothing when nothing.IsNull() => "null",
          var other => $"{other.QI<ICorDebugGenericValue>()?.GetValue()} ({session.GetTypeName(other.GetExactType())})"
        };
        // Each line starts with the presentation of the function that returned the value.
        Console.WriteLine($"{reference.TryGetFunctionPresentation(CancellationToken.None)} = {text}");
      }
      return 0;
    }

    /// <summary>
    /// Builds the session frame for corFrame at the given index, and recursively for each caller at
    /// index + 1 until GetCaller returns nothing. A chain of three frames gets indices 0, 1 and 2,
    /// and the last has a null caller.
    /// </summary>
    private static StackFrame<ICorDebugFrame> Frame(IContainer components, CorDebuggerSession session, ICorDebugThread thread, ICorDebugFrame corFrame, int index) =>
      new StackFrame<ICorDebugFrame>(corFrame, index, new CallStack(session.GetThread(thread)), session, corFrame.GetCaller() is { } caller ? Frame(components, session, thread, caller, index + 1) : null,
        components.Resolve<IEnumerable<IFrameValuesProvider<ICorDebugFrame>>>(), components.Resolve<IFramePhysicalAdapterFactory<ICorDebugFrame>>());

    /// <summary>
    /// One line per frame lists the name, type, namespace, module file name, source file, line and
    /// column or no source, offset, origin, kind and language. Flags are added only when they are
    /// set.
    /// </summary>
    private static void Print(IStackFrameProperties p) =>
      Console.WriteLine($"{p.Name} | type {p.TypeSignature} | namespace {p.TypeNamespace} | module {System.IO.Path.GetFileName(p.ModuleName)} | " +
                        $"{p.SourceLocation.FileName?.ToString() ?? "no source"}:{p.SourceLocation.Line}:{p.SourceLocation.Column} | offset {p.Offset} | {p.Origin} {p.Kind} {p.Language}" +
                        $"{(p.IsHidden ? " hidden" : "")}{(p.IsInsideAsyncFunctionMain ? " async-main" : "")}{(p.IsInsideAsyncFunctionMoveNext ? " async-movenext" : "")}");

    /// <summary>
    /// The thread enters native code, crosses into managed code and stops in the method (generic parameters taken as int) at the IL
    /// offset; each frame's properties, the top first.
    /// </summary>
    public static int Frames(string dll, string typeAndMethod, int ilOffset)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, components) = Start(lifetime.Lifetime);
      var thread = session.CorProcess.AddThread(System.Threading.Thread.CurrentThread);
      var typeName = typeAndMethod.Substring(0, typeAndMethod.LastIndexOf('.'));
      var type = Assembly.LoadFrom(dll).GetType(typeName) ?? throw new ArgumentException($"No type {typeName}");
      // Each generic type parameter is closed with int, so Box<T> becomes Box<int>. The same is
      // done just below for a generic method.
      type = type.IsGenericTypeDefinition ? type.MakeGenericType(type.GetGenericArguments().Select(_ => typeof(int)).ToArray()) : type;
      // The first declared member with the name wins, so overloads are not told apart.
      var method = type.GetMethods(All).First(candidate => candidate.Name == typeAndMethod.Substring(typeName.Length + 1));
      method = method.IsGenericMethodDefinition ? method.MakeGenericMethod(method.GetGenericArguments().Select(_ => typeof(int)).ToArray()) : method;
      // Pushes a native frame and then an unmanaged-to-managed stub frame, so the managed frame
      // entered next sits above that transition.
      thread.EnterNative(0x1000);
      thread.EnterNative(0, CorDebugInternalFrameType.STUBFRAME_U2M);
      // Value-type arguments and locals get their default and reference types get null. A method
      // without a body gets no locals.
      var corFrame = thread.Enter(method, ilOffset, method.IsStatic ? null : Activator.CreateInstance(type),
        method.GetParameters().Select(parameter => parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null).ToArray(),
        method.GetMethodBody()?.LocalVariables.Select(local => local.LocalType.IsValueType ? Activator.CreateInstance(local.LocalType) : null).ToArray() ?? new object[0]);
      var provider = components.Resolve<CorStackFramePropertiesProvider>();
      // The walk starts at the entered frame with index 0 and follows CallerFrame to the end of
      // the chain Frame built.
      for (IStackFrame<ICorDebugFrame> frame = Frame(components, session, thread, corFrame, 0); frame != null; frame = frame.CallerFrame)
        Print(provider.GetFrameProperties(frame, FramePropertiesCalculationOptions.Default));
      return 0;
    }

    /// <summary>
    /// Runs the async method on a new object of its type until the innermost method of its chain waits on a task source of that object;
    /// the thread then stops in that method's MoveNext at the IL offset. The frame's properties, then those of the async frames waiting on it.
    /// </summary>
    public static int AsyncFrames(string dll, string typeAndMethod, int ilOffset)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, components) = Start(lifetime.Lifetime);
      var thread = session.CorProcess.AddThread(System.Threading.Thread.CurrentThread);
      var typeName = typeAndMethod.Substring(0, typeAndMethod.LastIndexOf('.'));
      var target = Activator.CreateInstance(Assembly.LoadFrom(dll).GetType(typeName) ?? throw new ArgumentException($"No type {typeName}"));
      // Invoking the async method runs it up to its first await that does not complete, and the
      // returned task waits from then on.
      var task = (Task) target.GetType().GetMethod(typeAndMethod.Substring(typeName.Length + 1), All).Invoke(target, null);
      // Exactly one field must hold a TaskCompletionSource<T>; Single throws otherwise. Null
      // fields are skipped by the ?. test.
      var source = target.GetType().GetFields(All).Select(field => field.GetValue(target)).Single(value => value?.GetType().Name == "TaskCompletionSource`1");
      // The task's continuation is read by its runtime field name, and its StateMachine field
      // gives the innermost awaiting method's state machine. When there is none, the exception
      // below is thrown.
      var waiting = FieldOf((Task) source.GetType().GetProperty("Task").GetValue(source), "m_continuationObject");
      var stateMachine = FieldOf(waiting, "StateMachine") ?? throw new InvalidOperationException("Nothing waits on the task source");
      // MoveNext is entered on the state machine object itself, with no arguments and null for
      // each of its locals.
      var frame = Frame(components, session, thread, thread.Enter(stateMachine.GetType().GetMethod("MoveNext", All), ilOffset, stateMachine, new object[0],
        new object[stateMachine.GetType().GetMethod("MoveNext", All).GetMethodBody().LocalVariables.Count]), 0);
      Print(components.Resolve<CorStackFramePropertiesProvider>().GetFrameProperties(frame, FramePropertiesCalculationOptions.Default));
      // The async frames are those that wait on this frame through the task chain, each printed
      // with the async frame properties provider.
      foreach (var asyncFrame in components.Resolve<CorAsyncFramesProvider>().GetAsyncFrames(frame))
        Print(components.Resolve<CorAsyncFramePropertiesProvider>().GetFrameProperties(asyncFrame, FramePropertiesCalculationOptions.Default));
      // Prints whether the task returned by the async method has completed.
      Console.WriteLine($"chain done: {task.IsCompleted}");
      return 0;
    }

    /// <summary>
    /// A field of the object's type or of its bases: the runtime keeps an awaiting state machine in a box that continues the task.
    /// </summary>
    private static object FieldOf(object target, string name)
    {
      // Walks from the object's type through its base types because All holds DeclaredOnly. The
      // most derived declaration wins, and a null target or a name found nowhere gives null.
      for (var type = target?.GetType(); type != null; type = type.BaseType)
        if (type.GetField(name, All) is { } field)
          return field.GetValue(target);
      return null;
    }

    /// <summary>
    /// Splits at the last dot like the entry points do, but uses Single, so an overloaded name
    /// throws here.
    /// </summary>
    private static MethodBase Method(Assembly assembly, string typeAndMethod) => assembly.GetType(typeAndMethod.Substring(0, typeAndMethod.LastIndexOf('.')))
      .GetMethods(All)
      .Single(method => method.Name == typeAndMethod.Substring(typeAndMethod.LastIndexOf('.') + 1));

    /// <summary>
    /// Enters with a new this for instance methods and null for every argument and local.
    /// EnterWithDefaults, by contrast, gives value types their defaults.
    /// </summary>
    private static ICorDebugILFrame Enter(ICorDebugThread thread, MethodBase method, int ilOffset) =>
      thread.Enter(method, ilOffset, method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), new object[method.GetParameters().Length],
        new object[method.GetMethodBody()?.LocalVariables.Count ?? 0]);

    public static int CoreClrDir(int processId)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, components) = Start(lifetime.Lifetime);
      // When nothing is found, the runtime folder and the shim both print none.
      var folder = components.Resolve<ICoreClrBinariesLocator>().GetCoreClrBinariesDirectoryForProcess(processId);
      var shim = CoreClrDebugFiles.FromShimDirectory(folder).DbgShimLibrary;
      Console.WriteLine($"runtime folder: {folder?.FullPath ?? "none"}\ndebugger shim: {(shim.IsEmpty ? "none" : shim.FullPath)}");
      try
      {
        // A failed attach is printed with its message, and the method still returns 0.
        session.AttachToProcess(new ProcessInfo(processId, ""));
        Console.WriteLine("attached");
      }
      catch (DebuggerStartupException e)
      {
        Console.WriteLine($"attach: {e.Message}");
      }
      return 0;
    }

    /// <summary>
    /// The extension methods of the names in the module of an assembly loaded from its bytes, whose metadata is read from the debuggee.
    /// </summary>
    public static int Methods(string dll, string[] names)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, _) = Start(lifetime.Lifetime);
      // Loaded from bytes rather than from a path, so the module reached below is that of this
      // in-memory copy.
      var assembly = Assembly.Load(File.ReadAllBytes(dll));
      var thread = session.CorProcess.AddThread(Thread.CurrentThread);
      // The module is reached through a frame on the assembly's first public declared method, with
      // static methods ordered before instance ones. First throws when the assembly declares none.
      var module = Enter(thread, assembly.GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)).OrderBy(method => !method.IsStatic).First(), 0).GetFunction().GetModule();
      Console.WriteLine($"metadata of {module.GetName()}: {session.MetadataStorage.GetModuleMetadata(module).Bytes.Length} bytes");
      var table = session.MetadataStorage.GetMethodTableForModule(module);
      // ExtensionMethods is indexed by name. Each match prints its declaring type, name and
      // parameter types.
      foreach (var name in names)
      foreach (var method in table.ExtensionMethods[name])
        Console.WriteLine($"{name}: {method.DeclaringType.FullyQualifiedName}.{method.Name}({string.Join(", ", method.Parameters.Select(parameter => parameter.Type.FullyQualifiedName))})");
      // Lists the extension method namespaces the metadata storage holds for the thread's app
      // domain.
      Console.WriteLine($"namespaces: {string.Join(", ", session.MetadataStorage.GetExtensionMethodNamespacesForAppDomain(thread.GetAppDomain()))}");
      return 0;
    }

    public static int ThreadName(string[] names)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, _) = Start(lifetime.Lifetime);
      // The current thread comes first, then one new unstarted thread per name. Each is printed
      // with its friendly name, whether the session counts it as main, and its debug state.
      foreach (var thread in names.Select(name => new Thread(() => { }) {Name = name}).Prepend(Thread.CurrentThread))
      {
        var corThread = session.CorProcess.AddThread(thread);
        Console.WriteLine($"thread {thread.ManagedThreadId}: \"{corThread.GetFriendlyThreadName(session)}\", main: {corThread.IsMainThread(session)}, state: {corThread.GetDebugState()}");
      }
      return 0;
    }

    public static int Breakpoints(string dll, string typeAndMethod, int ilOffset)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, _) = Start(lifetime.Lifetime);
      // The method is entered at offset 0 to reach its function. The line breakpoint is then
      // created on its IL code at the given offset, and the entry breakpoint on the function.
      var function = Enter(session.CorProcess.AddThread(Thread.CurrentThread), Method(Assembly.LoadFrom(dll), typeAndMethod), 0).GetFunction();
      function.GetILCode().CreateBreakpoint((uint) ilOffset, out var lineBreakpoint);
      function.CreateBreakpoint(out var entryBreakpoint);
      // The line binding gets its own lifetime, separate from the entry binding's, so it can be
      // ended below while the other binding stays.
      var lineLifetime = new LifetimeDefinition();
      var line = new CorBindingLineBreakpoint(lineLifetime.Lifetime, session.Logger, function.GetModule(), lineBreakpoint, new MetadataToken(function.GetToken()), ilOffset, false, "line");
      var entry = new CorBindingMethodBreakpoint(lifetime.Lifetime, session.Logger, function.GetModule(), entryBreakpoint, new MetadataToken(function.GetToken()), "entry");
      // Both raw breakpoints are activated before the first print, so the bound line shows their
      // state after activation.
      lineBreakpoint.Activate(true);
      entryBreakpoint.Activate(true);
      void Print(string when)
      {
        lineBreakpoint.IsActive(out var lineActive);
        entryBreakpoint.IsActive(out var entryActive);
        Console.WriteLine($"{when}: line breakpoint at {ilOffset} active: {lineActive}, entry breakpoint active: {entryActive}");
      }
      Print("bound");
      // A second binding over the same breakpoint, token and offset is compared with Equals. The
      // entry binding reports whether it is an internal break event.
      Console.WriteLine($"same binding: {line.Equals(new CorBindingLineBreakpoint(Lifetime.Eternal, session.Logger, function.GetModule(), lineBreakpoint, new MetadataToken(function.GetToken()), ilOffset, false, "again"))}, " +
                        $"entry is internal: {entry.IsInternalBreakEvent}");
      // Only the line binding's lifetime ends here. The print after it shows both breakpoints'
      // active state from then on.
      lineLifetime.Terminate();
      Print("line lifetime ended");
      return 0;
    }

    /// <summary>
    /// The active statement of a frame at the IL offset of the old version, where it goes in the new version (its statement now on the
    /// line given), and the frame remapped to the new version.
    /// </summary>
    public static int Enc(string oldDll, string newDll, string typeAndMethod, int ilOffset, int newLine)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, _) = Start(lifetime.Lifetime);
      var thread = session.CorProcess.AddThread(Thread.CurrentThread);
      // The new version is loaded into its own load context, so it can sit beside the old assembly
      // of the same name. It is entered on a second thread to reach its function and symbol
      // method.
      var newFunction = Enter(session.CorProcess.AddThread(new Thread(() => { })), Method(new AssemblyLoadContext("edit").LoadFromAssemblyPath(newDll), typeAndMethod), 0).GetFunction();
      var newMethod = CorSymbolUtil.GetSymbolMethod(newFunction, session);
      var frame = Enter(thread, Method(Assembly.LoadFrom(oldDll), typeAndMethod), ilOffset);
      // Builds the active statement of the old frame at the IL offset, with its span in the old
      // source.
      var statement = new ActiveStatementsBuilder(session, frame, thread.GetThreadId(), true).Build();
      var span = statement.Span;
      Console.WriteLine($"active statement: IL {statement.InstructionId.IlOffset}, version {statement.InstructionId.Method.Version}, {statement.Flags}, " +
                        $"{Path.GetFileName(statement.DocumentPath)} ({span.StartLine},{span.StartColumn})-({span.EndLine},{span.EndColumn})");
      // The new position is the first sequence point of the new method that starts on the given
      // line. First throws when none does.
      var point = newMethod.SequencePoints.First(sequencePoint => sequencePoint.StartLine == newLine);
      var newSpan = ManagedSequencePointUtil.ToPositionSpan(point);
      // The delta keeps the old instruction and flags but carries the new span, and it is given
      // only this thread.
      session.ActiveStatementsRemappingManager.Update(new ActiveStatementDelta(statement.InstructionId, newSpan, statement.Flags), newMethod, new[] {thread.GetThreadId()});
      // ApplyEdit returns the function's new version. The statement is then built again, and its
      // flags are printed.
      Console.WriteLine($"edited: version {frame.GetFunction().ApplyEdit()}, stale statement: {new ActiveStatementsBuilder(session, frame, thread.GetThreadId(), true).Build().Flags}");
      // Prints whether the thread's top frame changed and was replaced by a remapped one.
      Console.WriteLine($"top frame remapped: {thread.UpdateTopFrameIfChanged(session)}");
      var remapped = (ICorDebugILFrame) thread.GetActiveFrame();
      // The IP and version are read from the remapped frame, while the line printed is the one
      // given, taken from the new span.
      Console.WriteLine($"now: IL {remapped.GetIPAndMappingResult().Item1}, version {remapped.GetFunction().GetVersionNumber()}, line {newSpan.StartLine}");
      return 0;
    }

    /// <summary>
    /// Value types get a zeroed instance and references get null, so Default(typeof(int)) is 0.
    /// </summary>
    private static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

    /// <summary>
    /// The session's frame of the method at the IL offset, entered with a new this, default arguments and locals.
    /// </summary>
    private static (StackFrame<ICorDebugFrame> Frame, MethodInfo Method) EnterWithDefaults(IContainer components, CorDebuggerSession session, ICorDebugThread thread, string dll, string typeAndMethod, int ilOffset)
    {
      var assembly = Assembly.LoadFrom(dll);
      var typeName = typeAndMethod.Substring(0, typeAndMethod.LastIndexOf('.'));
      // Matches by name only, so the first declared overload wins.
      var info = assembly.GetType(typeName).GetMethods(All)
        .First(method => method.Name == typeAndMethod.Substring(typeName.Length + 1));
      var corFrame = thread.Enter(info, ilOffset, info.IsStatic ? null : Activator.CreateInstance(info.DeclaringType), info.GetParameters().Select(parameter => Default(parameter.ParameterType)).ToArray(),
        info.GetMethodBody().LocalVariables.Select(local => Default(local.LocalType)).ToArray());
      // The frame has index 0 and a null caller, so it stands alone without the chain Frame
      // builds.
      return (new StackFrame<ICorDebugFrame>(corFrame, 0, new CallStack(session.GetThread(thread)), session, null,
        components.Resolve<IEnumerable<IFrameValuesProvider<ICorDebugFrame>>>(), components.Resolve<IFramePhysicalAdapterFactory<ICorDebugFrame>>()), info);
    }

    /// <summary>
    /// Wraps the reference with the value services and renders it with default options.
    /// </summary>
    private static string Present(IContainer components, IValueReference<ICorValue> reference) =>
      new ReferenceBasedValue<ICorValue>(reference, components.Resolve<IValueServicesFacade<ICorValue>>()).GetValuePresentation(PresentationOptions.Default).ToString();

    /// <summary>
    /// Stops in the method at the IL offset with default arguments and locals, evaluates the expression and prints its presentation.
    /// </summary>
    public static int Evaluate(string dll, string typeAndMethod, int ilOffset, string expression)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, components) = Start(lifetime.Lifetime);
      var thread = session.CorProcess.AddThread(System.Threading.Thread.CurrentThread);
      var (frame, info) = EnterWithDefaults(components, session, thread, dll, typeAndMethod, ilOffset);
      var corFrame = frame.Frame;
      var module = new DebuggerModuleMetadata(MetadataLoader.LoadFrom(FileSystemPath.Parse(dll)), File.ReadAllBytes(dll), true, FileSystemPath.Parse(dll));
      // Symbols come from the session's reader for the module of the entered function, not from a
      // file opened here.
      var symbols = session.GetReaderForModule(corFrame.GetFunction().GetModule());
      var options = session.EvaluationOptions;
      var result = components.Resolve<CSharpExpressionCompiler>().CompileExpression(frame,
        new MethodInfoForCompilation(module, info.MetadataToken, 1, ilOffset, null, symbols, symbols.GetMethod((uint) info.MetadataToken), new UserObjectInfo[0]), expression, options);
      // A compile failure gives exit code 1, while the runtime errors caught below still return 0.
      if (result is FailedResult failed)
      {
        Console.WriteLine("error: " + failed.ErrorMessage);
        return 1;
      }
      var compiled = (SuccessResult) result;
      var generated = MetadataLoader.Load(compiled.Assembly);
      var method = ((IMetadataClassType) generated.Internals.GetTypeFromQualifiedName(compiled.TypeName, false)).Type.GetMethods().Single(candidate => candidate.Name == compiled.MethodName);
      using var bodies = generated.CreateImageBodyReader();
      try
      {
        // The executor runs the generated IL in the entered frame. Interpreter exceptions and
        // argument errors are printed, and the exit code stays 0.
        var value = components.Resolve<CorILCodeExecutor>().ExecuteMethod(frame, new MethodExecutionData(new MetadataLoader(), method, bodies.GetMethodBody(method), compiled.Assembly, module, info.MetadataToken), options);
        Console.WriteLine(Present(components, new SimpleValueReference<ICorValue>(value, frame, components.Resolve<IValueRoleFactory<ICorValue>>(), expression)));
      }
      catch (ExpectedInterpreterException e)
      {
        Console.WriteLine($"exception: {e.Exception.GetType().FullName}: {e.Exception.Message}");
      }
      catch (ArgumentException e)
      {
        Console.WriteLine("error: " + e.Message);
      }
      return 0;
    }

    /// <summary>
    /// The frame's this, arguments and the locals in scope at the IL offset, each with its presentation.
    /// </summary>
    public static int Values(string dll, string typeAndMethod, int ilOffset)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, components) = Start(lifetime.Lifetime);
      var thread = session.CorProcess.AddThread(System.Threading.Thread.CurrentThread);
      // The frame's physical adapter is reached through the internal frame interface and cast to
      // the adapter that exposes this, arguments and locals.
      var adapter = (CorFramePhysicalAdapter) ((IStackFrameInternal) EnterWithDefaults(components, session, thread, dll, typeAndMethod, ilOffset).Frame).PhysicalAdapter;
      // this is dropped when it is null, as for a static method. Arguments follow, then locals,
      // each named by its default name.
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
      var (session, components) = Start(lifetime.Lifetime);
      var thread = session.CorProcess.AddThread(System.Threading.Thread.CurrentThread);
      // The method is entered at offset 0 so the evaluator has a frame and the function to call.
      var (frame, info) = EnterWithDefaults(components, session, thread, dll, typeAndMethod, 0);
      // Each integer becomes a primitive debuggee value created in that frame with the session's
      // evaluation options.
      var values = arguments.Select(argument => components.Resolve<IValueFactory<ICorValue>>().CreatePrimitive(frame, session.EvaluationOptions, argument).Value).ToArray();
      // An empty type argument list is passed, and the call gets a new eval object from the
      // thread.
      var call = new CorParameterizedMethodCall(session, frame.Frame.GetFunction(), new ICorDebugType[0], values, session.GetThread(thread), session.EvaluationOptions, thread.CreateEval());
      Console.WriteLine(call.Description);
      // Invoke's raw result is wrapped without a name and presented like any other value.
      Console.WriteLine(Present(components, new SimpleValueReference<ICorValue>(SimpleCorValue.Create(call.Invoke()), frame, components.Resolve<IValueRoleFactory<ICorValue>>())));
      return 0;
    }

    /// <summary>
    /// A string of the debuggee, pinned, read from its memory by the string layout: its length, contents and a substring.
    /// </summary>
    public static int HeapString(string text, int start, int length)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, components) = Start(lifetime.Lifetime);
      var thread = session.CorProcess.AddThread(System.Threading.Thread.CurrentThread);
      // new string(text.ToCharArray()) makes a new string instance, distinct from the argument and
      // from any interned literal. It is passed as the only argument of a frame on
      // string.IsNullOrEmpty.
      var corFrame = thread.Enter(typeof(string).GetMethod(nameof(string.IsNullOrEmpty)), 0, null, new object[] {new string(text.ToCharArray())}, new object[0]);
      ((ICorDebugILFrame) corFrame).GetArgument(0, out var value);
      // The pin keeps the string at one address while its memory is read, and is released when the
      // cookie is disposed on return.
      using var pinned = value.GetPinnedValueCookie();
      var reference = new CorHeapValueReference(SimpleCorValue.Create(pinned.Value), components.Resolve<IValueRoleFactory<ICorValue>>());
      var process = session.CorProcess.QIStrong<ICorDebugProcess5>();
      // The type id of the object at the string's address is handed to the heap role that reads
      // the string layout.
      process.GetTypeID(reference.ExactValueAddress, out var typeId);
      var role = new CorStringHeapRole(((CorTypeUniverse) session.TypeUniverse).GetReifiedType(value.GetExactType()), typeId, reference, process, session.EvaluationOptions);
      // The substring covers the half-open range [start, start + length), so for abcdef with 1 and
      // 3 it is bcd.
      Console.WriteLine($"{reference.DefaultName}: length {role.Length}, \"{role.GetString()}\", [{start}, {start + length}) \"{role.GetSubstring(start, length)}\"");
      return 0;
    }
  }
}

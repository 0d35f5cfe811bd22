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
using Debugger.Common.Ranges;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.Breakpoints;
using Mono.Debugging.Win32.Enc;
using Mono.Debugging.Win32.RazorPathResolution;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Win32.VersionSupport;

namespace Example
{
  /// <summary>
  /// The ICorDebug back end's jobs over this process as the debuggee, with the session created by the component container as the host does.
  /// </summary>
  public static class DebuggingWin32
  {
    private class Host : IExpressionRangeProvider, ISourceHashCheckerProvider, ITypeDebugInfoProvider, IRazorFilePathResolverManager, IStackWalkerFactory
    {
      public Task<IReadOnlyList<ExpressionCallSite>> GetExpressionListForRangeAsync(string filePath, int startLine, int startColumn, int endLine, int endColumn) =>
        Task.FromResult<IReadOnlyList<ExpressionCallSite>>(new ExpressionCallSite[0]);

      public bool? CheckHash(FileSystemPath path, byte[] checksum, bool logErrors) => null;
    }

    private static (CorDebuggerSession, IContainer) Start(Lifetime lifetime)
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
      return (session, components);
    }

    private static MethodBase Method(Assembly assembly, string typeAndMethod) => assembly.GetType(typeAndMethod.Substring(0, typeAndMethod.LastIndexOf('.')))
      .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
      .Single(method => method.Name == typeAndMethod.Substring(typeAndMethod.LastIndexOf('.') + 1));

    private static ICorDebugILFrame Enter(ICorDebugThread thread, MethodBase method, int ilOffset) =>
      thread.Enter(method, ilOffset, method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), new object[method.GetParameters().Length],
        new object[method.GetMethodBody()?.LocalVariables.Count ?? 0]);

    public static int CoreClrDir(int processId)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, components) = Start(lifetime.Lifetime);
      var folder = components.Resolve<ICoreClrBinariesLocator>().GetCoreClrBinariesDirectoryForProcess(processId);
      var shim = CoreClrDebugFiles.FromShimDirectory(folder).DbgShimLibrary;
      Console.WriteLine($"runtime folder: {folder?.FullPath ?? "none"}\ndebugger shim: {(shim.IsEmpty ? "none" : shim.FullPath)}");
      try
      {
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
      var assembly = Assembly.Load(File.ReadAllBytes(dll));
      var thread = session.CorProcess.AddThread(Thread.CurrentThread);
      var module = Enter(thread, assembly.GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)).First(), 0).GetFunction().GetModule();
      Console.WriteLine($"metadata of {module.GetName()}: {session.MetadataStorage.GetModuleMetadata(module).Bytes.Length} bytes");
      var table = session.MetadataStorage.GetMethodTableForModule(module);
      foreach (var name in names)
      foreach (var method in table.ExtensionMethods[name])
        Console.WriteLine($"{name}: {method.DeclaringType.FullyQualifiedName}.{method.Name}({string.Join(", ", method.Parameters.Select(parameter => parameter.Type.FullyQualifiedName))})");
      Console.WriteLine($"namespaces: {string.Join(", ", session.MetadataStorage.GetExtensionMethodNamespacesForAppDomain(thread.GetAppDomain()))}");
      return 0;
    }

    public static int ThreadName(string[] names)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, _) = Start(lifetime.Lifetime);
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
      var function = Enter(session.CorProcess.AddThread(Thread.CurrentThread), Method(Assembly.LoadFrom(dll), typeAndMethod), 0).GetFunction();
      function.GetILCode().CreateBreakpoint((uint) ilOffset, out var lineBreakpoint);
      function.CreateBreakpoint(out var entryBreakpoint);
      var lineLifetime = new LifetimeDefinition();
      var line = new CorBindingLineBreakpoint(lineLifetime.Lifetime, session.Logger, function.GetModule(), lineBreakpoint, new MetadataToken(function.GetToken()), ilOffset, false, "line");
      var entry = new CorBindingMethodBreakpoint(lifetime.Lifetime, session.Logger, function.GetModule(), entryBreakpoint, new MetadataToken(function.GetToken()), "entry");
      lineBreakpoint.Activate(true);
      entryBreakpoint.Activate(true);
      void Print(string when)
      {
        lineBreakpoint.IsActive(out var lineActive);
        entryBreakpoint.IsActive(out var entryActive);
        Console.WriteLine($"{when}: line breakpoint at {ilOffset} active: {lineActive}, entry breakpoint active: {entryActive}");
      }
      Print("bound");
      Console.WriteLine($"same binding: {line.Equals(new CorBindingLineBreakpoint(Lifetime.Eternal, session.Logger, function.GetModule(), lineBreakpoint, new MetadataToken(function.GetToken()), ilOffset, false, "again"))}, " +
                        $"entry is internal: {entry.IsInternalBreakEvent}");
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
      var newFunction = Enter(session.CorProcess.AddThread(new Thread(() => { })), Method(new AssemblyLoadContext("edit").LoadFromAssemblyPath(newDll), typeAndMethod), 0).GetFunction();
      var newMethod = CorSymbolUtil.GetSymbolMethod(newFunction, session);
      var frame = Enter(thread, Method(Assembly.LoadFrom(oldDll), typeAndMethod), ilOffset);
      var statement = new ActiveStatementsBuilder(session, frame, thread.GetThreadId(), true).Build();
      var span = statement.Span;
      Console.WriteLine($"active statement: IL {statement.InstructionId.IlOffset}, version {statement.InstructionId.Method.Version}, {statement.Flags}, " +
                        $"{Path.GetFileName(statement.DocumentPath)} ({span.StartLine},{span.StartColumn})-({span.EndLine},{span.EndColumn})");
      var point = newMethod.SequencePoints.First(sequencePoint => sequencePoint.StartLine == newLine);
      var newSpan = ManagedSequencePointUtil.ToPositionSpan(point);
      session.ActiveStatementsRemappingManager.Update(new ActiveStatementDelta(statement.InstructionId, newSpan, statement.Flags), newMethod, new[] {thread.GetThreadId()});
      Console.WriteLine($"edited: version {frame.GetFunction().ApplyEdit()}, stale statement: {new ActiveStatementsBuilder(session, frame, thread.GetThreadId(), true).Build().Flags}");
      Console.WriteLine($"top frame remapped: {thread.UpdateTopFrameIfChanged(session)}");
      var remapped = (ICorDebugILFrame) thread.GetActiveFrame();
      Console.WriteLine($"now: IL {remapped.GetIPAndMappingResult().Item1}, version {remapped.GetFunction().GetVersionNumber()}, line {newSpan.StartLine}");
      return 0;
    }
  }
}

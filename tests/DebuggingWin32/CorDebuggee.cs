using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Debugger.Common;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.RazorPathResolution;
using Tests.DebuggerCommon;
using Xunit;

namespace Tests.DebuggingWin32
{
  /// <summary>
  /// The debuggee stand-in is this one process, whose threads, breakpoints and remap handlers all sessions see: its tests run one at a time.
  /// </summary>
  [CollectionDefinition(nameof(CorDebuggee), DisableParallelization = true)]
  public class CorDebuggeeCollection
  {
  }

  /// <summary>
  /// A target assembly loaded into this process as the debuggee of an ICorDebug session that the component container creates, as the
  /// host does; the test's thread is the debuggee's thread, and frames are entered in the target's methods.
  /// </summary>
  internal class CorDebuggee : IDisposable
  {
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();

    public CorDebuggee(string source, string name, Action<ContainerBuilder> register = null)
    {
      Dll = Target.Compile(source, name);
      Assembly = Assembly.LoadFrom(Dll);
      var builder = new ContainerBuilder();
      builder.RegisterComponents(typeof(GenericCoreClrDebuggerType), new[] {typeof(DebuggerType).Assembly, typeof(CorDebuggerSession).Assembly});
      builder.Register(_ => myLifetime.Lifetime);
      builder.RegisterInstance(Logger.GetLogger(typeof(CorDebuggee)));
      builder.RegisterInstance(new Host()).AsImplementedInterfaces();
      register?.Invoke(builder);
      Components = builder.Build();
      myLifetime.Lifetime.OnTermination(Components.Dispose);
      Session = Components.Resolve<CorDebuggerSession>();
      Session.SetICorDebugProcess(ICorDebugProcess.Current);
      Thread = Session.CorProcess.AddThread(System.Threading.Thread.CurrentThread);
    }

    public string Dll { get; }
    public Assembly Assembly { get; }
    public IContainer Components { get; }
    public CorDebuggerSession Session { get; }
    public ICorDebugThread Thread { get; }
    public Lifetime Lifetime => myLifetime.Lifetime;

    public MethodBase Method(string type, string method) => Assembly.GetType(type)
      .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
      .Single(candidate => candidate.Name == method);

    /// <summary>
    /// The thread enters the method at the IL offset, with this, the arguments and the locals given; the frame is the top of its stack,
    /// and the frames entered before are below it.
    /// </summary>
    public StackFrame<ICorDebugFrame> Enter(MethodBase method, int ilOffset, object thisObject, object[] arguments, params object[] locals)
    {
      var localCount = method.GetMethodBody()?.LocalVariables.Count ?? 0;
      var corFrame = Thread.Enter(method, ilOffset, thisObject, arguments, Enumerable.Range(0, localCount).Select(i => i < locals.Length ? locals[i] : null).ToArray());
      return Frame(corFrame, 0);
    }

    /// <summary>
    /// The session's frame over the debuggee's frame, with the callers below it.
    /// </summary>
    public StackFrame<ICorDebugFrame> Frame(ICorDebugFrame corFrame, int index)
    {
      corFrame.GetCaller(out var caller);
      var callStack = new CallStack(Session.GetThread(Thread));
      return new StackFrame<ICorDebugFrame>(corFrame, index, callStack, Session, caller == null ? null : Frame(caller, index + 1),
        Components.Resolve<IEnumerable<IFrameValuesProvider<ICorDebugFrame>>>(), Components.Resolve<IFramePhysicalAdapterFactory<ICorDebugFrame>>());
    }

    /// <summary>
    /// The expression compiled in the frame and run by the session's executor, or the compiler's error as a failed result.
    /// </summary>
    public (ICorValue Value, Mono.Debugging.Evaluation.NewGen.Compilation.FailedResult Error) Evaluate(StackFrame<ICorDebugFrame> frame, string expression)
    {
      var function = frame.Frame.GetFunction();
      var token = function.GetToken();
      var module = new Debugger.Common.MetadataAndPdb.DebuggerModuleMetadata(JetBrains.Metadata.Reader.API.MetadataLoader.LoadFrom(FileSystemPath.Parse(Dll)), System.IO.File.ReadAllBytes(Dll), true, FileSystemPath.Parse(Dll));
      var symbols = Session.GetReaderForModule(function.GetModule());
      ((ICorDebugILFrame) frame.Frame).GetIP(out var ilOffset, out _);
      var options = Session.EvaluationOptions;
      var method = new Mono.Debugging.Evaluation.NewGen.Compilation.MethodInfoForCompilation(module, (int) token, 1, (int) ilOffset, null, symbols, symbols.GetMethod(token), new Mono.Debugging.Evaluation.NewGen.Compilation.UserObjectInfo[0]);
      var result = Components.Resolve<Mono.Debugging.Evaluation.NewGen.Compilation.CSharpExpressionCompiler>().CompileExpression(frame, method, expression, options);
      if (result is Mono.Debugging.Evaluation.NewGen.Compilation.FailedResult failed)
        return (null, failed);
      var compiled = (Mono.Debugging.Evaluation.NewGen.Compilation.SuccessResult) result;
      var generated = JetBrains.Metadata.Reader.API.MetadataLoader.Load(compiled.Assembly);
      var generatedMethod = ((JetBrains.Metadata.Reader.API.IMetadataClassType) generated.Internals.GetTypeFromQualifiedName(compiled.TypeName, false)).Type.GetMethods().Single(candidate => candidate.Name == compiled.MethodName);
      using var bodies = generated.CreateImageBodyReader();
      var data = new Mono.Debugging.Evaluation.NewGen.VirtualExecution.MethodExecutionData(new JetBrains.Metadata.Reader.API.MetadataLoader(), generatedMethod, bodies.GetMethodBody(generatedMethod), compiled.Assembly, module, (int) token);
      return (Components.Resolve<Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution.CorILCodeExecutor>().ExecuteMethod(frame, data, options), null);
    }

    public void Dispose() => myLifetime.Terminate();

    /// <summary>
    /// What the host hands in: the calls of a source range are given by the test; hashes of existing files are checked for real.
    /// </summary>
    public class Host : IExpressionRangeProvider, ISourceHashCheckerProvider, ITypeDebugInfoProvider, IRazorFilePathResolverManager, IStackWalkerFactory
    {
      public IReadOnlyList<ExpressionCallSite> CallSites { get; set; } = new ExpressionCallSite[0];

      public Task<IReadOnlyList<ExpressionCallSite>> GetExpressionListForRangeAsync(string filePath, int startLine, int startColumn, int endLine, int endColumn) =>
        Task.FromResult(CallSites);

      public bool? CheckHash(FileSystemPath path, byte[] checksum, bool logErrors) =>
        path.ExistsFile && (checksum.Length == 20 ? System.Security.Cryptography.SHA1.HashData(System.IO.File.ReadAllBytes(path.FullPath))
          : System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(path.FullPath))).SequenceEqual(checksum);
    }
  }
}

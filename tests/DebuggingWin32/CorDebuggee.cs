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

namespace Tests.DebuggingWin32
{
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

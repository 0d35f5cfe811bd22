using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Microsoft.Diagnostics.Runtime;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values;

namespace Debugger.Common
{
  /// <summary>
  /// A call in a source range: the text of the call expression and the name of the method it calls.
  /// </summary>
  public class ExpressionCallSite
  {
    public ExpressionCallSite(string expressionText, string metadataName)
    {
      ExpressionText = expressionText;
      MetadataName = metadataName;
    }

    public string ExpressionText { get; }
    public string MetadataName { get; }
  }

  /// <summary>
  /// The calls of a source range in the order they run, as the host's parser finds them; the host hands it in.
  /// </summary>
  public interface IExpressionRangeProvider
  {
    Task<IReadOnlyList<ExpressionCallSite>> GetExpressionListForRangeAsync(string filePath, int startLine, int startColumn, int endLine, int endColumn);
  }
}

namespace Mono.Debugging.Client
{
  /// <summary>
  /// Checks a source file against the checksum its symbols give; the host hands it in.
  /// </summary>
  public interface ISourceHashCheckerProvider
  {
    bool? CheckHash(FileSystemPath path, byte[] checksum, bool logErrors);
  }

  /// <summary>
  /// The host's knowledge of types; handed in by the host.
  /// </summary>
  public interface ITypeDebugInfoProvider
  {
  }

  /// <summary>
  /// The host's stack walking; handed in by the host.
  /// </summary>
  public interface IStackWalkerFactory
  {
  }

  public class CorDebuggerSessionOptions
  {
    public bool ShowReturnValues { get; set; } = true;
  }
}

namespace Mono.Debugging.Win32.RazorPathResolution
{
  /// <summary>
  /// Resolves the generated paths of Razor views to their sources; handed in by the host.
  /// </summary>
  public interface IRazorFilePathResolverManager
  {
  }
}

namespace Mono.Debugging.Client.StartInfos
{
  /// <summary>
  /// A program to start under the debugger.
  /// </summary>
  public class DebuggerStartInfo
  {
    public string Command { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
    public IDictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();
    public bool RedirectOutput { get; set; }
  }

  /// <summary>
  /// A memory dump to open: its reader, the runtime in it and where its symbols are.
  /// </summary>
  public class DebugDumpStartInfo
  {
    public DebugDumpStartInfo(IDataReader dataReader, ClrInfo clrInfo, string symbols)
    {
      DataReader = dataReader;
      ClrInfo = clrInfo;
      Symbols = symbols;
    }

    public IDataReader DataReader { get; }
    public ClrInfo ClrInfo { get; }
    public string Symbols { get; }
  }
}

namespace Mono.Debugging.Client.Breakpoints
{
  /// <summary>
  /// What the debuggee raises when a bound break event is hit.
  /// </summary>
  public interface IDebuggerBreakEvent
  {
  }

  public class DebuggerBreakEvent<T> : IDebuggerBreakEvent
  {
    public DebuggerBreakEvent(T breakpoint)
    {
      Breakpoint = breakpoint;
    }

    public T Breakpoint { get; }
  }

  /// <summary>
  /// A break event bound in one module of the debuggee.
  /// </summary>
  public interface IBindingBreakEvent<TModule>
  {
    [CanBeNull] IDebuggerBreakEvent DebuggerBreakEvent { get; }
    bool IsInternalBreakEvent { get; }
    bool Equals(IBindingBreakEvent<TModule> bindingBreakEvent);
  }

  /// <summary>
  /// A stop on thrown exceptions of a type, while its lifetime lasts.
  /// </summary>
  public class Catchpoint : Breakpoint
  {
    public Catchpoint(Lifetime lifetime, string exceptionName, bool includeSubclasses, bool justMyCode) : base(lifetime)
    {
      ExceptionName = exceptionName;
      IncludeSubclasses = includeSubclasses;
      JustMyCode = justMyCode;
    }

    public string ExceptionName { get; }
    public bool IncludeSubclasses { get; }
    public bool JustMyCode { get; }
  }
}

namespace Mono.Debugging.Client.Steppers
{
  public class SmartStepIntoInfo
  {
  }

  /// <summary>
  /// Told before each step the session starts.
  /// </summary>
  public interface IStepListener<TThread, TStepContext>
  {
    void BeforeStepOver(TStepContext stepContext);
  }

  /// <summary>
  /// Takes a breakpoint of its own before the session treats it as the user's.
  /// </summary>
  public interface IEarlyBreakpointHandler
  {
    bool TryHandleBreakpoint(ICorDebugThread thread, ICorDebugBreakpoint breakpoint);
  }

  /// <summary>
  /// Values that a frame shows besides its locals.
  /// </summary>
  public interface IAdditionalValuesProvider
  {
    IEnumerable<IValueEntity> GetAdditionalLocals(IStackFrame frame);
  }
}

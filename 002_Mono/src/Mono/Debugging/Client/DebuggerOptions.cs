using System.Collections.Generic;
using JetBrains.Metadata.Utils;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging
{
  public static class DebuggerOptions
  {
    public enum IntegerDisplayFormat
    {
      Decimal,
      Hexadecimal
    }
  }
}

namespace Mono.Debugging.Client.DebuggerOptions
{
  /// <summary>
  /// An assembly that an expression may need beyond the frame's own references.
  /// </summary>
  public class ExtraAssemblyInfo
  {
    public ExtraAssemblyInfo(AssemblyNameInfo assemblyNameInfo)
    {
      AssemblyNameInfo = assemblyNameInfo;
    }

    public AssemblyNameInfo AssemblyNameInfo { get; }
  }

  public interface IEvaluationOptions : IValueFetchOptions
  {
    IReadOnlyList<string> NamespaceImports { get; }
    IReadOnlyList<ExtraAssemblyInfo> ExtraAssemblyInfos { get; }
  }

  public class EvaluationOptions : IEvaluationOptions
  {
    public bool AllowTargetInvoke { get; init; } = true;
    public int EvaluationTimeout { get; init; } = 5000;
    public bool StopOnBreakpoints { get; init; }
    public IReadOnlyList<string> NamespaceImports { get; init; } = new string[0];
    public IReadOnlyList<ExtraAssemblyInfo> ExtraAssemblyInfos { get; init; } = new ExtraAssemblyInfo[0];
  }
}

namespace Mono.Debugging.Client.CallStacks
{
  /// <summary>
  /// A frame of a paused thread of the debuggee.
  /// </summary>
  public interface IStackFrame : global::Mono.Debugging.Client.Values.IDebuggerHierarchyObject
  {
    ICallStack CallStack { get; }
    IDebuggerSession DebuggerSession { get; }
  }
}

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
}

namespace Mono.Debugging.Client.CallStacks
{
  /// <summary>
  /// A frame of a paused thread of the debuggee.
  /// </summary>
  public interface IStackFrame
  {
  }
}

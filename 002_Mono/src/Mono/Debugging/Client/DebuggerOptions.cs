/*
 * Holds the options that steer expression evaluation, and helpers that build changed copies of
 * them. EvaluationOptions is the concrete set with its defaults. EvaluationOptionsEx never changes
 * the options it is given: it builds a new EvaluationOptions, copies each field, then applies the
 * change. The import and extra-assembly lists are passed along by reference, so the copies share
 * them.
 */
using System;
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
    /// <summary>
    /// This is the only settable property. The callbacks given to WithOverridden run after the
    /// object is built, when init-only properties can no longer be assigned, so only this one can
    /// change that way.
    /// </summary>
    public bool AllowTargetInvoke { get; set; } = true;
    /// <summary>
    /// SoftEvaluationContext falls back to this value when it is given a negative timeout.
    /// </summary>
    public int EvaluationTimeout { get; init; } = 5000;
    public bool StopOnBreakpoints { get; init; }
    /// <summary>
    /// Empty rather than null, so readers can enumerate the lists without checking.
    /// </summary>
    public IReadOnlyList<string> NamespaceImports { get; init; } = new string[0];
    public IReadOnlyList<ExtraAssemblyInfo> ExtraAssemblyInfos { get; init; } = new ExtraAssemblyInfo[0];
  }

  public static class EvaluationOptionsEx
  {
    /// <summary>
    /// A copy of the options with the change made to it.
    /// </summary>
    public static IEvaluationOptions WithOverridden(this IEvaluationOptions options, Action<EvaluationOptions> change)
    {
      var copy = new EvaluationOptions
      {
        AllowTargetInvoke = options.AllowTargetInvoke,
        EvaluationTimeout = options.EvaluationTimeout,
        StopOnBreakpoints = options.StopOnBreakpoints,
        NamespaceImports = options.NamespaceImports,
        ExtraAssemblyInfos = options.ExtraAssemblyInfos
      };
      // Runs on the finished copy, so the caller's options stay as they were.
      change(copy);
      return copy;
    }

    /// <summary>
    /// For example, AllowFullInvokes(false) gives a copy identical to options except that
    /// AllowTargetInvoke is false.
    /// </summary>
    public static IEvaluationOptions AllowFullInvokes(this IEvaluationOptions options, bool allow) =>
      options.WithOverridden(copy => copy.AllowTargetInvoke = allow);

    /// <summary>
    /// The options with how values are read taken from the fetch options.
    /// </summary>
    public static IEvaluationOptions Apply(this IEvaluationOptions options, IValueFetchOptions fetchOptions) => new EvaluationOptions
    {
      AllowTargetInvoke = fetchOptions.AllowTargetInvoke,
      EvaluationTimeout = fetchOptions.EvaluationTimeout,
      StopOnBreakpoints = fetchOptions.StopOnBreakpoints,
      NamespaceImports = options.NamespaceImports,
      ExtraAssemblyInfos = options.ExtraAssemblyInfos
    };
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

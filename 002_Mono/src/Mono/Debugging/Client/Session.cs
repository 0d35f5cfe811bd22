using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using MetadataLite.API;
using Mono.Debugging.Client.CallStacks;

namespace Mono.Debugging.Client
{
  /// <summary>
  /// The kind of a debugger session; session components name it to be created only for sessions of that kind.
  /// </summary>
  public class DebuggerType
  {
  }

  public interface IDebuggerSession
  {
    bool IsCustomNotificationEnabled { get; }
    global::Mono.Debugging.Client.DebuggerOptions.IEvaluationOptions EvaluationOptions { get; }
    void SetEnableCustomNotification(bool enabled);
  }

  public class DebuggerException : Exception
  {
    public DebuggerException(string message) : base(message)
    {
    }

    public DebuggerException(string message, Exception inner) : base(message, inner)
    {
    }
  }

  public class ProcessInfo
  {
    public ProcessInfo(long id, string name)
    {
      Id = id;
      Name = name;
    }

    public long? Id { get; }
    public string Name { get; }
  }

  /// <summary>
  /// A breakpoint lives as long as its lifetime.
  /// </summary>
  public class Breakpoint
  {
    public Breakpoint(Lifetime lifetime)
    {
      Lifetime = lifetime;
    }

    public Lifetime Lifetime { get; }
  }

  public enum ExternalCodeInfo
  {
    Unsure,
    ExternalCode,
    UserCode
  }

  /// <summary>
  /// Tells by an assembly whether its code is external; Unsure leaves the answer to the next provider.
  /// </summary>
  public interface ICustomExternalCodeInfoProvider
  {
    int Priority { get; }
    ExternalCodeInfo GetExternalCodeInfo([NotNull] AssemblyNameInfo assemblyNameInfo);
  }

  public interface IPrioritizedMembersManager
  {
    void AddPrioritizedMember(Lifetime lifetime, string parentTag, string memberName);
    ISet<string> GetMembersForType(IMetadataTypeLite type);
  }

  /// <summary>
  /// Resolves a path recorded in the symbols to a file of the user; null when it cannot.
  /// </summary>
  public interface ISymbolToUserPathResolver
  {
    int Priority { get; }
    [CanBeNull] string TryResolve(global::Debugger.Common.PathResolution.ISymbolUrl url);
  }

  /// <summary>
  /// Calls into the helper that the debugger loads into the debuggee.
  /// </summary>
  public interface IDebuggingHelper<TValue> where TValue : class
  {
    TValue GetTypeObject(IStackFrame frame, IMetadataType metadataType);
    TValue MakeArrayType(IStackFrame frame, TValue elementTypeObject, int rank);
    TValue GCHandleAllocAddress(IStackFrame frame, TValue value);
    TValue GCHandleFreeByAddress(IStackFrame frame, TValue address);
    void LoadAssemblyFromLocation(IStackFrame frame, string location);
  }
}

using System.Collections.Generic;
using JetBrains.Metadata.Reader.API;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;

namespace Mono.Debugging.Soft.SyntheticVariable;

/// <summary>
/// The variables that evaluated expressions declare, kept for the session by name with their declared types.
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftSyntheticVariableManager
{
  private readonly Dictionary<string, (Value Value, IMetadataType Type)> myVariables = new Dictionary<string, (Value, IMetadataType)>();

  public void Set(string name, Value value, IMetadataType type) => myVariables[name] = (value, type);

  public (Value Value, IMetadataType Type) Get(string name) => myVariables.TryGetValue(name, out var variable) ? variable : (null, null);
}

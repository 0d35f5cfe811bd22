/*
 * Pins debuggee objects with GC handles for the soft debugger. The debugging helper allocates each
 * handle and returns its address as a primitive value. That address is added to the inherited
 * HandleAddresses and, when an id is given, also to IdToAddress. A later allocation under the same
 * id then releases the earlier handle first. Freeing wraps a stored address back into a primitive
 * value in the frame's domain and passes it to the helper.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Evaluation.NewGen;
using Mono.Debugging.Evaluation.RuntimeHandlesManager;
using Mono.Debugging.Soft.Utils;
using ClrValueBase = Mono.Debugging.Evaluation.NewGen.ClrValueBase;
using StackFrame = Mono.Debugger.Soft.StackFrame;

namespace Mono.Debugging.Soft.Evaluation.NewGen;

[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftRuntimeHandlesManager : RuntimeHandlesManager<Value>
{
  private readonly IDebuggingHelper<Value> myDebuggingHelper;

  public SoftRuntimeHandlesManager(
    IDebuggingHelper<Value> debuggingHelper,
    ILogger logger
  ) : base(logger)
  {
    myDebuggingHelper = debuggingHelper;
  }

  protected override bool TryAllocWithIdInternal(IStackFrame stackFrame, Value value, [CanBeNull] string objectId = null)
  {
    Logger.Trace()?.Log("Try to allocate handle");
    // Only allocations that carry an id are tracked by id; without one, the handle is recorded by
    // its address alone.
    var requiresRelease = objectId != null;

    if (requiresRelease && TryReleaseById(stackFrame, objectId))
      Logger.Trace()?.Log("Object with the same id has already been added, we have released it");

    // Null, value types and primitives get no handle and return false; any release under the same
    // id has already happened by then.
    if (value.IsNull())
    {
      Logger.Trace()?.Log("Don't have to to get handle from null");
      return false;
    }

    if (value.Type.IsValueType || value.Type.IsPrimitive)
    {
      Logger.Trace()?.Log("Allocating handle is not required, because we are processing value type");
      return false;
    }

    try
    {
      var handle = myDebuggingHelper.GCHandleAllocAddress(stackFrame, value);
      // The helper's result must be a primitive holding the handle address; anything else throws,
      // is caught below, and makes the call return false.
      if (handle is not PrimitiveValue primitiveHandle)
        throw new InvalidOperationException("Primitive handle  type expected");

      var address = (long)primitiveHandle.Value;
      HandleAddresses.Add(address);

      if (requiresRelease)
        IdToAddress.Add(objectId, address);
    }
    catch (Exception e)
    {
      Logger.Error(e, "Exception while allocating handle");
      return false;
    }

    Logger.Trace()?.Log("GC handle was successfully allocated");
    return true;
  }

  protected override void FreeGcHandle(IStackFrame stackFrame, Int64 address)
  {
    var frame = (StackFrame<StackFrame>)stackFrame;
    // The cast expects a soft debugger frame, whose domain owns the rebuilt address value handed
    // to the helper.
    myDebuggingHelper.GCHandleFreeByAddress(stackFrame, new PrimitiveValue(address, frame.Frame.Domain));
  }
}

/*
 * Serves expression evaluation in a soft-debugger frame. It wraps host values in the frame's
 * domain and calls static debuggee methods under a timeout. It also runs runtime calls in the
 * debuggee: type objects, array types, GC handles and assembly loads. It keeps named user objects,
 * and lists the compiler references and enclosing namespaces of the frame. GC handle use must come
 * in pairs: the address from GCHandleAllocAddress keeps the value alive until it is passed to
 * GCHandleFreeByAddress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using Microsoft.CodeAnalysis;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Client;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.TypeResolution;
using Mono.Debugging.Soft.CallStacks;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;
using Mono.Debugging.Soft.Utils;

namespace Mono.Debugging.Soft.Values;

/// <summary>
/// Debuggee values made from host values, and static methods called by name.
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftObjectValueAdaptor : IObjectValueAdaptor<SoftEvaluationContext, TypeMirror, Value>, IInvocator<SoftEvaluationContext, TypeMirror, Value>
{
  public Value CreateValue(SoftEvaluationContext context, object value) => context.Frame.GetSoftFrame().Domain.Wrap(value);

  /// <summary>
  /// The adaptor serves as its own invocator.
  /// </summary>
  public IInvocator<SoftEvaluationContext, TypeMirror, Value> Invocator => this;

  /// <summary>
  /// The static method of that name taking as many arguments; a call that outlasts the context's timeout fails.
  /// </summary>
  public Task<Value> InvokeStaticMethod(SoftEvaluationContext context, TypeMirror type, string methodName, params Value[] arguments)
  {
    // Only staticness, name and argument count are compared. Among overloads of the same arity,
    // the first one listed is taken whatever the argument types. A missing method throws
    // MissingMethodException at once rather than returning a faulted task.
    var method = type.GetMethods().FirstOrDefault(candidate => candidate.IsStatic && candidate.Name == methodName && candidate.GetParameters().Length == arguments.Length)
                 ?? throw new MissingMethodException(type.FullName, methodName);
    // The call runs on a pool thread while the calling thread blocks in the wait below.
    var call = Task.Run(() => type.InvokeMethod(context.Frame.GetSoftFrame().Thread, method, arguments));
    // The timeout is in milliseconds. On expiry the result is a faulted task, but the call keeps
    // running. If the call itself fails within the time, Wait throws an AggregateException
    // wrapping that failure.
    return call.Wait(context.Timeout) ? call : Task.FromException<Value>(new TimeoutException($"{type.FullName}.{methodName} did not return in {context.Timeout} ms"));
  }
}

/// <summary>
/// Calls into the debuggee for the debugger: type objects, array types, GC handles and assembly loads, through the runtime's own API.
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftDebuggingHelper : IDebuggingHelper<Value>
{
  private readonly SoftDebuggerAppDomainsManager myAppDomainsManager;

  public SoftDebuggingHelper(SoftDebuggerAppDomainsManager appDomainsManager)
  {
    myAppDomainsManager = appDomainsManager;
  }

  /// <summary>
  /// The domain manager maps the metadata type to the domain's type mirror, whose type object is a
  /// value of the debuggee.
  /// </summary>
  public Value GetTypeObject(IStackFrame frame, IMetadataType metadataType) => myAppDomainsManager.GetType(frame.GetSoftFrame().Domain, metadataType).GetTypeObject();

  /// <summary>
  /// Rank 1 calls MakeArrayType without an argument to get the vector type T[]. Passing rank 1
  /// would give the distinct multi-dimensional type T[*], so the rank is passed only for other
  /// ranks.
  /// </summary>
  public Value MakeArrayType(IStackFrame frame, Value elementTypeObject, int rank) => rank == 1
    ? frame.GetSoftFrame().CallRuntime(typeof(Type), nameof(Type.MakeArrayType), (ObjectMirror) elementTypeObject)
    : frame.GetSoftFrame().CallRuntime(typeof(Type), nameof(Type.MakeArrayType), (ObjectMirror) elementTypeObject, new PrimitiveValue(rank, frame.GetSoftFrame().Domain));

  public Value GCHandleAllocAddress(IStackFrame frame, Value value)
  {
    // A normal handle keeps the value from being collected until it is freed. Its IntPtr form is
    // the address returned to the caller.
    var handle = CallStatic(frame, typeof(System.Runtime.InteropServices.GCHandle), nameof(System.Runtime.InteropServices.GCHandle.Alloc), value);
    return CallStatic(frame, typeof(System.Runtime.InteropServices.GCHandle), nameof(System.Runtime.InteropServices.GCHandle.ToIntPtr), handle);
  }

  public Value GCHandleFreeByAddress(IStackFrame frame, Value address)
  {
    var domain = frame.GetSoftFrame().Domain;
    // An address read back as a long is wrapped as an IntPtr so it fits FromIntPtr's parameter.
    // Any other value is passed as it is.
    var pointer = address is PrimitiveValue {Value: long value} ? new PrimitiveValue(new IntPtr(value), domain) : address;
    var handle = (StructMirror) CallStatic(frame, typeof(System.Runtime.InteropServices.GCHandle), nameof(System.Runtime.InteropServices.GCHandle.FromIntPtr), pointer);
    // Single throws unless the handle type has exactly one method named Free.
    var free = handle.Type.GetMethods().Single(method => method.Name == nameof(System.Runtime.InteropServices.GCHandle.Free));
    return handle.InvokeMethod(frame.GetSoftFrame().Thread, free, new Value[0]);
  }

  /// <summary>
  /// The path becomes a string of the frame's domain, and the loaded assembly the call returns is
  /// discarded.
  /// </summary>
  public void LoadAssemblyFromLocation(IStackFrame frame, string location) =>
    CallStatic(frame, typeof(System.Reflection.Assembly), nameof(System.Reflection.Assembly.LoadFrom), frame.GetSoftFrame().Domain.CreateString(location));

  /// <summary>
  /// Passes null where MakeArrayType passes the type object it calls on.
  /// </summary>
  private static Value CallStatic(IStackFrame frame, Type type, string name, params Value[] arguments) => frame.GetSoftFrame().CallRuntime(type, name, null, arguments);
}

/// <summary>
/// The objects the user made in the debugger, by name.
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftUserObjects : IUserObjects<Value>
{
  private readonly Dictionary<string, Value> myObjects = new Dictionary<string, Value>();

  /// <summary>
  /// A name already present is replaced, not duplicated.
  /// </summary>
  public void Add(string name, Value value) => myObjects[name] = value;

  /// <summary>
  /// An unknown name gives null.
  /// </summary>
  public Value GetUserObject(string name) => myObjects.TryGetValue(name, out var value) ? value : null;
}

[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftEvaluatorTypeResolver : IEvaluatorTypeResolver<SoftEvaluationContext>
{
}

/// <summary>
/// The assemblies loaded in the frame's domain as the compiler's references: all of them, or those the frame's assembly references with it.
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftRoslynReferencesProvider : IRoslynReferencesProvider
{
  public bool HasReferences(IStackFrame frame) => frame != null;

  /// <summary>
  /// Assemblies with a null or empty location are skipped, because each reference is made from the
  /// assembly's file.
  /// </summary>
  public IEnumerable<MetadataReferenceForRoslyn> GetReferences(IStackFrame frame) =>
    frame.GetSoftFrame().Domain.GetAssemblies().Where(assembly => !string.IsNullOrEmpty(assembly.Location)).Select(Reference);

  /// <summary>
  /// The frame's assembly must have a file on disk, since its own metadata is read there to list
  /// what it references. That assembly is returned through currentReference and is part of the
  /// result only if it lists itself.
  /// </summary>
  public IEnumerable<MetadataReferenceForRoslyn> GetStaticReferences(IStackFrame frame, out MetadataReferenceForRoslyn currentReference)
  {
    var current = frame.GetSoftFrame().Method.DeclaringType.Assembly;
    currentReference = Reference(current);
    using var image = new System.Reflection.PortableExecutable.PEReader(System.IO.File.OpenRead(current.Location));
    var metadata = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(image);
    var referenced = metadata.AssemblyReferences.Select(handle => metadata.GetString(metadata.GetAssemblyReference(handle).Name)).ToHashSet();
    // References are matched by simple name alone, so a loaded assembly counts whatever its
    // version.
    return GetReferences(frame).Where(reference => referenced.Contains(reference.Identity.Name)).ToList();
  }

  private static MetadataReferenceForRoslyn Reference(AssemblyMirror assembly)
  {
    var name = assembly.GetName();
    // The identity carries name, version and culture, but no public key.
    return new MetadataReferenceForRoslyn(MetadataReference.CreateFromFile(assembly.Location), new AssemblyIdentity(name.Name, name.Version, name.CultureName));
  }
}

/// <summary>
/// The namespaces around the frame's method: those of its declaring type and the ones enclosing it.
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftImportedNamespacesProvider : IImportedNamespacesProvider
{
  public IEnumerable<string> GetImports(IStackFrame frame, IEvaluationOptions options)
  {
    var @namespace = frame.GetSoftFrame().Method.DeclaringType.Namespace;
    // For example, "A.B.C" yields "A.B.C", then "A.B", then "A". A type in the global namespace
    // yields nothing.
    for (; !string.IsNullOrEmpty(@namespace); @namespace = @namespace.Contains('.') ? @namespace.Substring(0, @namespace.LastIndexOf('.')) : null)
      yield return @namespace;
  }
}

/*
 * Session components the evaluator uses over the CorDebug API: a lookup of objects the user made,
 * by name; compiler references taken from the modules of the frame's app domain; and the
 * namespaces around the frame's method. References are built only from module files that exist on
 * disk. GetStaticReferences narrows what GetReferences gives to the assemblies that the frame's
 * own module references in its metadata. Imports start at the namespace of the method's declaring
 * type and walk outward one dot at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using Microsoft.CodeAnalysis;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.TypeResolution;
using Mono.Debugging.Win32.CallStacks;

namespace Mono.Debugging.Win32.Evaluation
{
  /// <summary>
  /// The objects the user made in the debugger, by name.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorUserObjects : IUserObjects<ICorValue>
  {
    private readonly Dictionary<string, ICorValue> myObjects = new Dictionary<string, ICorValue>();

    /// <summary>
    /// An unknown name gives null rather than throwing.
    /// </summary>
    public ICorValue GetUserObject(string name) => myObjects.TryGetValue(name, out var value) ? value : null;
  }

  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorEvaluatorTypeResolver : IEvaluatorTypeResolver<CorEvaluationContext>
  {
  }

  /// <summary>
  /// The modules loaded in the frame's app domain as the compiler's references: all of them, or those the frame's module references with it.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorRoslynReferencesProvider : IRoslynReferencesProvider
  {
    /// <summary>
    /// A null frame, or one that is not a CorDebug frame, has no references; GetReferences and
    /// GetStaticReferences need a frame for which this is true.
    /// </summary>
    public bool HasReferences(IStackFrame frame) => frame?.CorFrame() != null;

    /// <summary>
    /// Every module of every assembly in the frame's app domain, taken by its name as a path; a
    /// module whose name is not an existing file is left out.
    /// </summary>
    public IEnumerable<MetadataReferenceForRoslyn> GetReferences(IStackFrame frame) =>
      frame.CorFrame().GetFunction().GetModule().GetAssembly().GetAppDomain().EnumerateAssemblies().SelectMany(assembly => assembly.EnumerateModules())
        .Select(module => module.GetName()).Where(File.Exists).Select(Reference);

    public IEnumerable<MetadataReferenceForRoslyn> GetStaticReferences(IStackFrame frame, out MetadataReferenceForRoslyn currentReference)
    {
      var current = frame.CorFrame().GetFunction().GetModule().GetName();
      currentReference = Reference(current);
      // The current module's file is opened again to read its assembly reference table; disposing
      // the reader also closes the stream it was given.
      using var image = new System.Reflection.PortableExecutable.PEReader(File.OpenRead(current));
      var metadata = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(image);
      // Only simple names are kept, so version and culture play no part in the match, and repeated
      // names collapse into one.
      var referenced = metadata.AssemblyReferences.Select(handle => metadata.GetString(metadata.GetAssemblyReference(handle).Name)).ToHashSet();
      // The frame's own module comes back through currentReference, and it is in the list only if
      // its own name is among its references.
      return GetReferences(frame).Where(reference => referenced.Contains(reference.Identity.Name)).ToList();
    }

    private static MetadataReferenceForRoslyn Reference(string path)
    {
      var name = System.Reflection.AssemblyName.GetAssemblyName(path);
      // The identity is built from the file's assembly name, version and culture.
      return new MetadataReferenceForRoslyn(MetadataReference.CreateFromFile(path), new AssemblyIdentity(name.Name, name.Version, name.CultureName));
    }
  }

  /// <summary>
  /// The namespaces around the frame's method: those of its declaring type and the ones enclosing it.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorImportedNamespacesProvider : IImportedNamespacesProvider
  {
    private readonly CorDebuggerSession mySession;

    public CorImportedNamespacesProvider(CorDebuggerSession session)
    {
      mySession = session;
    }

    public IEnumerable<string> GetImports(IStackFrame frame, IEvaluationOptions options)
    {
      var @namespace = frame.CorFrame().GetFunction().GetMethodInfo(mySession)?.Method.DeclaringType.NamespaceName;
      // Example: "A.B.C" yields "A.B.C", then "A.B", then "A"; a null or empty namespace yields
      // nothing.
      for (; !string.IsNullOrEmpty(@namespace); @namespace = @namespace.Contains('.') ? @namespace.Substring(0, @namespace.LastIndexOf('.')) : null)
        yield return @namespace;
    }
  }
}

/*
 * Maps between metadata types and the debuggee's runtime type mirrors. Assembly metadata is read
 * from the assembly file once per location and cached. Images registered through AddLoadedImage
 * are the exception: their given metadata is used instead. GetType reduces array, by-ref and
 * pointer types to a class definition found among the assemblies, then rebuilds any generic
 * instance. GetMetadataType goes the other way, reading a mirror's definition from its file and
 * substituting its generic arguments recursively.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;

namespace Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;

/// <summary>
/// The application domains of the debuggee, and the two views of a type: the runtime's type mirror and the metadata of its assembly file.
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftDebuggerAppDomainsManager
{
  private readonly VirtualMachine myVirtualMachine;
  /// <summary>
  /// Keyed by file location, so mirrors of the same file share one metadata instance.
  /// </summary>
  private readonly ConcurrentDictionary<string, IMetadataAssembly> myMetadata = new ConcurrentDictionary<string, IMetadataAssembly>();
  /// <summary>
  /// Keyed by module version id, so a metadata type from a registered image finds the mirror the
  /// debuggee loaded that image as.
  /// </summary>
  private readonly ConcurrentDictionary<Guid, AssemblyMirror> myLoadedImages = new ConcurrentDictionary<Guid, AssemblyMirror>();
  private readonly ConcurrentDictionary<AssemblyMirror, IMetadataAssembly> myImageMetadata = new ConcurrentDictionary<AssemblyMirror, IMetadataAssembly>();

  public SoftDebuggerAppDomainsManager(VirtualMachine virtualMachine)
  {
    myVirtualMachine = virtualMachine;
  }

  /// <summary>
  /// Only the root domain is listed.
  /// </summary>
  public IReadOnlyList<AppDomainMirror> Domains => new[] {myVirtualMachine.RootDomain};

  /// <summary>
  /// A registered image wins. Otherwise the file is loaded the first time its location is asked
  /// for. Concurrent first requests may load it more than once, but GetOrAdd keeps a single result.
  /// </summary>
  public IMetadataAssembly GetMetadata(AssemblyMirror assembly) => myImageMetadata.TryGetValue(assembly, out var image) ? image
    : myMetadata.GetOrAdd(assembly.Location, location => MetadataLoader.LoadFrom(FileSystemPath.Parse(location)));

  /// <summary>
  /// An assembly the debuggee has loaded from an image (a compiled expression's): the types of that image are taken from it.
  /// </summary>
  public void AddLoadedImage(AssemblyMirror assembly, IMetadataAssembly metadata)
  {
    // Both maps are written so that GetMetadata and GetType both see the image. Registering the
    // same assembly again overwrites its earlier entries.
    myImageMetadata[assembly] = metadata;
    myLoadedImages[metadata.Mvid] = assembly;
  }

  /// <summary>
  /// The runtime type of a metadata type, its generic parameters substituted first.
  /// </summary>
  public TypeMirror GetType(AppDomainMirror domain, IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution = null)
  {
    if (substitution != null)
      type = type.SubstituteGenericArguments(substitution);
    switch (type)
    {
      case IMetadataArrayType array:
        // The element type is resolved first, then made into an array of the same rank. By-ref and
        // pointer types wrap their inner type the same way. The substitution is not passed down
        // because it was already applied to the whole type.
        return GetType(domain, array.ElementType).MakeArrayType(array.Rank);
      case IMetadataReferenceType reference:
        return GetType(domain, reference.Type).MakeByRefType();
      case IMetadataPointerType pointer:
        return GetType(domain, pointer.Type).MakePointerType();
      case IMetadataClassType classType:
        var assemblies = domain.GetAssemblies();
        var assemblyName = classType.Type.DeclaringAssemblyName?.Name;
        // The lookup order is, first, the registered image whose module version id matches the
        // declaring assembly. Next come loaded assemblies whose simple name matches the declaring
        // assembly's name, then any loaded assembly. The first non-null type wins, and if none is
        // found the method throws.
        var definition = (classType.Type.Assembly is { } declaring && myLoadedImages.TryGetValue(declaring.Mvid, out var image) ? image.GetType(classType.FullyQualifiedName) : null)
                         ?? assemblies.Where(assembly => assembly.GetName().Name == assemblyName).Select(assembly => assembly.GetType(classType.FullyQualifiedName)).FirstOrDefault(found => found != null)
                         ?? assemblies.Select(assembly => assembly.GetType(classType.FullyQualifiedName)).FirstOrDefault(found => found != null)
                         ?? throw new InvalidOperationException($"The debuggee has no type {classType.FullName}");
        // If each argument's name equals the matching type parameter's name, as in an open
        // List<T>, the definition is returned as it is. Otherwise each argument is resolved
        // recursively and the definition is instantiated, e.g. List<System.Int32>. A non-generic
        // class also returns the definition, because All over an empty zip is true.
        return classType.Arguments.Zip(classType.Type.TypeParameters, (argument, parameter) => argument.FullName == parameter.Name).All(isOwnParameter => isOwnParameter)
          ? definition
          : definition.MakeGenericType(classType.Arguments.Select(argument => GetType(domain, argument)).ToArray());
      default:
        throw new InvalidOperationException($"The debuggee has no type {type.FullName}");
    }
  }

  /// <summary>
  /// The metadata type of a runtime type, read from its assembly's file.
  /// </summary>
  public IMetadataType GetMetadataType(TypeMirror type)
  {
    // An array is rebuilt from its converted element type with the same rank.
    if (type.IsArray)
      return GetMetadataType(type.GetElementType()).MakeArrayType(type.GetArrayRank());
    // A generic instance is looked up through its definition, whose full name carries no type
    // arguments.
    var definition = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
    var metadata = GetMetadata(definition.Assembly).Internals.GetTypeFromQualifiedName(definition.FullName, true);
    // Non-generic types, and generic ones whose metadata is not a class type, are returned as
    // read.
    if (!type.IsGenericType || metadata is not IMetadataClassType classType)
      return metadata;
    // Pairs each type parameter with the mirror's argument in the same position, converting
    // arguments recursively. For example, Dictionary<string, int> maps TKey to System.String and
    // TValue to System.Int32.
    return classType.SubstituteGenericArguments(classType.Type.TypeParameters.Zip(type.GetGenericArguments(), (parameter, argument) => (parameter, type: GetMetadataType(argument)))
      .ToDictionary(pair => pair.parameter, pair => pair.type));
  }
}

// Stand-in for the IDE platform's metadata library (JetBrains.Metadata.*): a small reader on System.Reflection.Metadata over real assembly files (types by token and name, method bodies, references resolved),
// Edit and Continue deltas kept in order with the generation and ids read from each, and the debug information types the symbol readers fill
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using AssemblyNameInfo = JetBrains.Metadata.Utils.AssemblyNameInfo;
using MethodSpecification = JetBrains.Metadata.Reader.API.MethodSpecification;
using JetBrains.Util;

namespace JetBrains.Metadata.Access
{
  /// <summary>
  /// A metadata token: the table in the high byte, the row below.
  /// </summary>
  public readonly struct MetadataToken : IEquatable<MetadataToken>
  {
    public MetadataToken(uint value) => Value = value;

    public uint Value { get; }
    public bool IsNil => (Value & 0x00FFFFFF) == 0;
    public bool IsTypeDef => Value >> 24 == 0x02;
    public bool IsTypeRef => Value >> 24 == 0x01;
    public bool IsTypeSpec => Value >> 24 == 0x1B;

    public static explicit operator MetadataToken(int value) => new MetadataToken((uint) value);

    public bool Equals(MetadataToken other) => Value == other.Value;
    public static bool operator ==(MetadataToken left, MetadataToken right) => left.Equals(right);
    public static bool operator !=(MetadataToken left, MetadataToken right) => !left.Equals(right);
    public override bool Equals(object obj) => obj is MetadataToken other && Equals(other);
    public override int GetHashCode() => (int) Value;
    public override string ToString() => $"0x{Value:X8}";
  }
}

namespace JetBrains.Metadata.Utils.PE.Directories
{
  public enum DebugInfoType
  {
    CodeView,
    PortablePdb
  }
}

namespace JetBrains.Metadata.Utils.PE
{
  /// <summary>
  /// A PE image and where its metadata lies in it.
  /// </summary>
  public class PEFile
  {
    public PEFile(StreamBinaryReader reader)
    {
      var bytes = reader.ReadAllBytes();
      using var peReader = new PEReader(new MemoryStream(bytes));
      var metadata = peReader.GetMetadata();
      MetadataHeader = new MetadataHeader(metadata.GetContent().ToArray());
    }

    public MetadataHeader MetadataHeader { get; }
  }

  public class MetadataHeader
  {
    public MetadataHeader(byte[] metadata) => Metadata = metadata;

    /// <summary>
    /// The metadata block of the image as it is in the file.
    /// </summary>
    public byte[] Metadata { get; }
  }
}

namespace JetBrains.Util
{
  /// <summary>
  /// Reads a stream as binary data.
  /// </summary>
  public class StreamBinaryReader : BinaryReader
  {
    public StreamBinaryReader(Stream stream) : base(stream, System.Text.Encoding.UTF8, true)
    {
    }

    public byte[] ReadAllBytes()
    {
      using var copy = new MemoryStream();
      BaseStream.CopyTo(copy);
      return copy.ToArray();
    }
  }
}

namespace JetBrains.Metadata.Reader.API
{
  public interface IMetadataAccess
  {
    MetadataReader Reader { get; }
  }

  /// <summary>
  /// Metadata of an Edit and Continue generation: its number and the id of the generation it is, and of the one it follows.
  /// </summary>
  public interface IEncMetadataAccess : IMetadataAccess
  {
    int Generation { get; }
    Guid EncId { get; }
    Guid EncBaseId { get; }
    IReadOnlyList<IEncMetadataAccess> Deltas { get; }
  }
}

namespace JetBrains.Metadata.Access
{
  /// <summary>
  /// Metadata read from a stream: a whole image or a bare metadata block (an Edit and Continue delta).
  /// </summary>
  public class MetadataAccess : IEncMetadataAccess
  {
    private readonly MetadataReaderProvider myProvider;

    public MetadataAccess(Stream stream, IReadOnlyList<IEncMetadataAccess> deltas = null)
    {
      var bytes = new byte[stream.Length - stream.Position];
      stream.ReadExactly(bytes);
      Bytes = bytes;
      if (bytes.Length > 1 && bytes[0] == 'M' && bytes[1] == 'Z')
      {
        using var peReader = new PEReader(new MemoryStream(bytes));
        bytes = peReader.GetMetadata().GetContent().ToArray();
      }
      myProvider = MetadataReaderProvider.FromMetadataImage(System.Collections.Immutable.ImmutableArray.Create(bytes));
      Reader = myProvider.GetMetadataReader();
      var module = Reader.GetModuleDefinition();
      Generation = module.Generation;
      EncId = Reader.GetGuid(module.GenerationId);
      EncBaseId = Reader.GetGuid(module.BaseGenerationId);
      Deltas = deltas ?? new IEncMetadataAccess[0];
    }

    public byte[] Bytes { get; }
    public MetadataReader Reader { get; }
    public int Generation { get; protected set; }
    public Guid EncId { get; protected set; }
    public Guid EncBaseId { get; }
    public IReadOnlyList<IEncMetadataAccess> Deltas { get; }
  }
}

namespace JetBrains.Metadata.Access.ILReader
{
  public class ILReaderMetadataAccess : MetadataAccess
  {
    public ILReaderMetadataAccess(Stream stream, object options, DateTime timestamp) : base(stream)
    {
    }
  }
}

namespace JetBrains.Metadata.Reader.API
{
  using JetBrains.Metadata.Access.ILReader;

  public interface IMetadataType
  {
    string FullyQualifiedName { get; }
    string FullName { get; }
    MetadataToken Token { get; }
  }

  public class NullType : IMetadataType
  {
    public static readonly NullType Instance = new NullType();
    public string FullyQualifiedName => "<null>";
    public string FullName => FullyQualifiedName;
    public MetadataToken Token => default;
  }

  public interface IMetadataTypeInfo
  {
    string FullyQualifiedName { get; }

    /// <summary>
    /// The type's own name, without its namespace and declaring types.
    /// </summary>
    string Name { get; }

    string NamespaceName { get; }

    /// <summary>
    /// The type a nested type is declared in; null for a type that is not nested.
    /// </summary>
    IMetadataTypeInfo DeclaringType { get; }

    bool IsSealed { get; }
    bool IsAbstract { get; }

    /// <summary>
    /// The assembly defining the type; null for a type known by its name only.
    /// </summary>
    IMetadataAssembly Assembly { get; }

    IMetadataClassType ToClassType();
    IMetadataMethod[] GetMethods();
    IMetadataField[] GetFields();
    IMetadataProperty[] GetProperties();
    IMetadataCustomAttribute[] CustomAttributes { get; }
    IMetadataTypeParameter[] TypeParameters { get; }
    AssemblyNameInfo DeclaringAssemblyName { get; }
  }

  public interface IMetadataAssemblyInternals
  {
    IMetadataType GetTypeFromToken(MetadataToken token);
    IMetadataTypeInfo GetTypeInfoFromToken(MetadataToken token);
    IMetadataType GetTypeFromQualifiedName(string qualifiedName, bool searchReferences);
    MethodSpecification GetMethodFromToken(MetadataToken token);
  }

  public interface IImageBodyReader : IDisposable
  {
    /// <summary>
    /// The IL of a method's body, or null when the method has none.
    /// </summary>
    byte[] GetMethodBody(MetadataToken methodToken);

    /// <summary>
    /// A method's body decoded, or null when the method has none.
    /// </summary>
    IMethodBody GetMethodBody(IMetadataMethod method);
  }

  public interface IMetadataAssembly
  {
    IEncMetadataAccess MetadataAccess { get; }
    FileSystemPath Location { get; }
    IMetadataAssemblyInternals Internals { get; }
    IMetadataAssembly ApplyDelta(ILReaderMetadataAccess delta);
    IImageBodyReader CreateImageBodyReader();
    Guid Mvid { get; }
    AssemblyNameInfo AssemblyName { get; }
    IMetadataType GetTypeFromQualifiedName(string qualifiedName, bool searchReferences);
    IMetadataTypeInfo[] GetTypes();
  }

  /// <summary>
  /// Loads the metadata of assembly files, and of the assemblies they reference.
  /// </summary>
  public class MetadataLoader
  {
    private static readonly Dictionary<string, MetadataAssembly> ourResolved = new Dictionary<string, MetadataAssembly>();

    public static IMetadataAssembly LoadFrom(FileSystemPath file)
    {
      using var stream = File.OpenRead(file.FullPath);
      return new MetadataAssembly(new MetadataAccess(stream), file);
    }

    public static IMetadataAssembly Load(byte[] image) => new MetadataAssembly(new MetadataAccess(new MemoryStream(image)), null) {Image = image};

    internal static IMetadataType CoreType(string fullName) => Open(typeof(object).Assembly.Location).FindType(fullName).ToClassType();

    /// <summary>
    /// An assembly by its name: from the referencing assembly's folder, else as this process loaded it, else from the runtime's folder.
    /// </summary>
    internal static MetadataAssembly Resolve(string name, string folder)
    {
      var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => !assembly.IsDynamic && assembly.GetName().Name == name && assembly.Location.Length > 0);
      var candidates = new[] {folder == null ? null : Path.Combine(folder, name + ".dll"), loaded?.Location, Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), name + ".dll")};
      var path = candidates.FirstOrDefault(File.Exists);
      return path == null ? null : Open(path);
    }

    private static MetadataAssembly Open(string path)
    {
      lock (ourResolved)
        return ourResolved.TryGetValue(path, out var assembly) ? assembly : ourResolved[path] = (MetadataAssembly) LoadFrom(FileSystemPath.Parse(path));
    }
  }
}

namespace JetBrains.Metadata.Reader.Impl
{
  using JetBrains.Metadata.Access.ILReader;

  /// <summary>
  /// An assembly's metadata: its first generation, and the deltas applied since, kept in order.
  /// </summary>
  public partial class MetadataAssembly : IMetadataAssembly, IMetadataAssemblyInternals
  {
    private readonly MetadataAccess myBase;

    public MetadataAssembly(MetadataAccess access, FileSystemPath location)
    {
      myBase = access;
      MetadataAccess = access;
      Location = location;
    }

    public IEncMetadataAccess MetadataAccess { get; }
    public FileSystemPath Location { get; }
    public IMetadataAssemblyInternals Internals => this;
    public Guid Mvid => Reader.GetGuid(Reader.GetModuleDefinition().Mvid);
    public AssemblyNameInfo AssemblyName => new AssemblyNameInfo(Reader.GetAssemblyDefinition().GetAssemblyName());
    public IMetadataTypeInfo[] GetTypes() => Reader.TypeDefinitions.Select(handle => (IMetadataTypeInfo) GetTypeInfo(handle)).ToArray();

    public IMetadataAssembly ApplyDelta(ILReaderMetadataAccess delta) =>
      new MetadataAssembly(new Generation(myBase, MetadataAccess.Deltas.Append(delta).ToList(), delta), Location == null ? null : Location);

    private MetadataAssembly(Generation generation, FileSystemPath location)
    {
      myBase = generation.Base;
      MetadataAccess = generation;
      Location = location;
    }

    /// <summary>
    /// The image of an assembly loaded from memory.
    /// </summary>
    internal byte[] Image { get; init; }

    public IImageBodyReader CreateImageBodyReader() => new ImageBodyReader(this, Image != null ? new MemoryStream(Image) : File.OpenRead(Location.FullPath));

    private readonly Dictionary<TypeDefinitionHandle, MetadataTypeInfo> myTypes = new Dictionary<TypeDefinitionHandle, MetadataTypeInfo>();
    private readonly Dictionary<AssemblyReferenceHandle, MetadataAssembly> myReferences = new Dictionary<AssemblyReferenceHandle, MetadataAssembly>();
    private Dictionary<string, TypeDefinitionHandle> myTypesByName;
    private Dictionary<string, EntityHandle> myExportedTypes;
    private TypeProvider myProvider;

    internal MetadataReader Reader => myBase.Reader;
    internal TypeProvider Provider => myProvider ??= new TypeProvider(this);

    public IMetadataType GetTypeFromToken(MetadataToken token)
    {
      var handle = MetadataTokens.EntityHandle((int) token.Value);
      return handle.Kind switch
      {
        HandleKind.TypeDefinition or HandleKind.TypeSpecification => DecodeType(handle, default),
        HandleKind.TypeReference => Resolve((TypeReferenceHandle) handle)?.ToClassType() ?? (IMetadataType) NullType.Instance,
        _ => null
      };
    }

    public IMetadataTypeInfo GetTypeInfoFromToken(MetadataToken token)
    {
      var handle = MetadataTokens.EntityHandle((int) token.Value);
      return handle.Kind switch
      {
        HandleKind.TypeDefinition => GetTypeInfo((TypeDefinitionHandle) handle),
        HandleKind.TypeReference => Resolve((TypeReferenceHandle) handle),
        _ => null
      };
    }

    public IMetadataType GetTypeFromQualifiedName(string qualifiedName, bool searchReferences) => FindType(qualifiedName)?.ToClassType() ?? (IMetadataType) NullType.Instance;

    public MethodSpecification GetMethodFromToken(MetadataToken token)
    {
      var handle = MetadataTokens.EntityHandle((int) token.Value);
      var isMethod = handle.Kind is HandleKind.MethodDefinition or HandleKind.MethodSpecification ||
                     handle.Kind == HandleKind.MemberReference && Reader.GetMemberReference((MemberReferenceHandle) handle).GetKind() == MemberReferenceKind.Method;
      return isMethod ? GetMethodInstantiation(handle, default).MethodSpecification : null;
    }

    internal MetadataTypeInfo GetTypeInfo(TypeDefinitionHandle handle)
    {
      lock (myTypes)
        return myTypes.TryGetValue(handle, out var info) ? info : myTypes[handle] = new MetadataTypeInfo(this, handle, FullName(Reader.GetTypeDefinition(handle)));
    }

    /// <summary>
    /// A type this assembly defines, or forwards to the assembly that does.
    /// </summary>
    internal MetadataTypeInfo FindType(string fullName)
    {
      myTypesByName ??= Reader.TypeDefinitions.GroupBy(handle => FullName(Reader.GetTypeDefinition(handle))).ToDictionary(group => group.Key, group => group.First());
      myExportedTypes ??= Reader.ExportedTypes.Select(Reader.GetExportedType).GroupBy(ExportedName).ToDictionary(group => group.Key, group => ExportedScope(group.First()));
      if (myTypesByName.TryGetValue(fullName, out var handle))
        return GetTypeInfo(handle);
      return myExportedTypes.TryGetValue(fullName, out var scope) && scope.Kind == HandleKind.AssemblyReference ? Referenced((AssemblyReferenceHandle) scope)?.FindType(fullName) : null;
    }

    internal MetadataTypeInfo Resolve(TypeReferenceHandle handle)
    {
      var reference = Reader.GetTypeReference(handle);
      switch (reference.ResolutionScope.Kind)
      {
        case HandleKind.TypeReference:
          var declaring = Resolve((TypeReferenceHandle) reference.ResolutionScope);
          return declaring?.Assembly.FindType(declaring.FullyQualifiedName + "+" + Reader.GetString(reference.Name));
        case HandleKind.AssemblyReference:
          return Referenced((AssemblyReferenceHandle) reference.ResolutionScope)?.FindType(Name(reference.Namespace, reference.Name));
        default:
          return FindType(Name(reference.Namespace, reference.Name));
      }
    }

    private MetadataAssembly Referenced(AssemblyReferenceHandle handle)
    {
      lock (myReferences)
        return myReferences.TryGetValue(handle, out var assembly) ? assembly
          : myReferences[handle] = MetadataLoader.Resolve(Reader.GetString(Reader.GetAssemblyReference(handle).Name), Location?.Directory.FullPath);
    }

    internal IMetadataType DecodeType(EntityHandle handle, GenericContext context) => handle.Kind switch
    {
      HandleKind.TypeDefinition => new ClassType(GetTypeInfo((TypeDefinitionHandle) handle), new IMetadataType[0]),
      HandleKind.TypeReference => Resolve((TypeReferenceHandle) handle) is {} info ? new ClassType(info, new IMetadataType[0]) :
                                  throw new InvalidOperationException($"Cannot resolve type reference 0x{MetadataTokens.GetToken(handle):X8} of {Location}"),
      _ => Reader.GetTypeSpecification((TypeSpecificationHandle) handle).DecodeSignature(Provider, context)
    };

    internal MethodInstantiation GetMethodInstantiation(EntityHandle handle, GenericContext context)
    {
      if (handle.Kind != HandleKind.MethodSpecification)
        return new MethodInstantiation(GetMethodSpecification(handle, context), new IMetadataType[0]);
      var specification = Reader.GetMethodSpecification((MethodSpecificationHandle) handle);
      return new MethodInstantiation(GetMethodSpecification(specification.Method, context), specification.DecodeSignature(Provider, context).ToArray());
    }

    /// <summary>
    /// The method a definition or a member reference names, on the type the reference names it on; a member reference is
    /// matched to the definition by name and signature.
    /// </summary>
    internal MethodSpecification GetMethodSpecification(EntityHandle handle, GenericContext context)
    {
      if (handle.Kind == HandleKind.MethodDefinition)
        return new MethodSpecification(GetMethod((MethodDefinitionHandle) handle), new IMetadataType[0]);
      var reference = Reader.GetMemberReference((MemberReferenceHandle) handle);
      var name = Reader.GetString(reference.Name);
      if (reference.Parent.Kind == HandleKind.MethodDefinition)
      {
        var varargSignature = reference.DecodeMethodSignature(Provider, context);
        return new MethodSpecification(GetMethod((MethodDefinitionHandle) reference.Parent), varargSignature.ParameterTypes.Skip(varargSignature.RequiredParameterCount).ToArray());
      }
      var owner = DecodeType(reference.Parent, context);
      if (owner is IMetadataArrayType)
      {
        var array = (MetadataTypeInfo) ((IMetadataClassType) MetadataLoader.CoreType("System.Array")).Type;
        return new MethodSpecification(new ArrayMethod(array, name, new MethodSignature(reference.DecodeMethodSignature(Provider, context))), new IMetadataType[0]);
      }
      var ownerType = (IMetadataClassType) owner;
      foreach (var method in ownerType.Type.GetMethods().Where(method => method.Name == name))
      {
        var signature = reference.DecodeMethodSignature(Provider, new GenericContext(ownerType.Type.TypeParameters, method.TypeParameters));
        if (new MethodSignature(signature).Equals(method.Signature))
          return new MethodSpecification(method, ownerType, signature.ParameterTypes.Skip(signature.RequiredParameterCount).ToArray());
      }
      throw new InvalidOperationException($"Cannot resolve method {owner}.{name}");
    }

    private FieldSpecification GetFieldSpecification(EntityHandle handle, GenericContext context)
    {
      if (handle.Kind == HandleKind.FieldDefinition)
      {
        var definition = Reader.GetFieldDefinition((FieldDefinitionHandle) handle);
        var declaring = GetTypeInfo(definition.GetDeclaringType());
        return new FieldSpecification(declaring.GetFields().First(field => ((MetadataField) field).Handle == (FieldDefinitionHandle) handle), declaring.ToClassType());
      }
      var reference = Reader.GetMemberReference((MemberReferenceHandle) handle);
      var owner = (IMetadataClassType) DecodeType(reference.Parent, context);
      var name = Reader.GetString(reference.Name);
      return new FieldSpecification(owner.Type.GetFields().FirstOrDefault(field => field.Name == name) ?? throw new InvalidOperationException($"Cannot resolve field {owner}.{name}"), owner);
    }

    private MetadataMethod GetMethod(MethodDefinitionHandle handle) =>
      (MetadataMethod) GetTypeInfo(Reader.GetMethodDefinition(handle).GetDeclaringType()).GetMethods().First(method => ((MetadataMethod) method).Handle == handle);

    /// <summary>
    /// An IL operand's token as the string, type, field specification or method instantiation it names.
    /// </summary>
    private object ResolveOperand(int token, GenericContext context)
    {
      if (token >> 24 == 0x70)
        return Reader.GetUserString(MetadataTokens.UserStringHandle(token & 0x00FFFFFF));
      var handle = MetadataTokens.EntityHandle(token);
      return handle.Kind switch
      {
        HandleKind.TypeDefinition or HandleKind.TypeReference or HandleKind.TypeSpecification => DecodeType(handle, context),
        HandleKind.FieldDefinition => GetFieldSpecification(handle, context),
        HandleKind.MemberReference when Reader.GetMemberReference((MemberReferenceHandle) handle).GetKind() == MemberReferenceKind.Field => GetFieldSpecification(handle, context),
        HandleKind.MethodDefinition or HandleKind.MemberReference or HandleKind.MethodSpecification => GetMethodInstantiation(handle, context),
        _ => (object) new MetadataToken((uint) token)
      };
    }

    internal IMethodBody ReadBody(MethodBodyBlock body, MetadataMethod method)
    {
      var context = method.Context;
      var locals = body.LocalSignature.IsNil ? new IMetadataType[0] : Reader.GetStandaloneSignature(body.LocalSignature).DecodeLocalSignature(Provider, context).ToArray();
      return new MethodBody(Instruction.Decode(body.GetILReader(), token => ResolveOperand(token, context)),
        locals.Select(type => (IMetadataLocalVariable) new MetadataParameter(type)).ToArray(), body.MaxStack);
    }

    internal IMetadataTypeParameter[] TypeParameters(GenericParameterHandleCollection parameters, object owner, bool isMethod) => parameters
      .Select(handle => Reader.GetGenericParameter(handle)).Select(parameter => (IMetadataTypeParameter) new MetadataTypeParameter(owner, isMethod, parameter.Index, Reader.GetString(parameter.Name))).ToArray();

    private string FullName(TypeDefinition definition) => definition.GetDeclaringType().IsNil ? Name(definition.Namespace, definition.Name)
      : FullName(Reader.GetTypeDefinition(definition.GetDeclaringType())) + "+" + Reader.GetString(definition.Name);

    private string Name(StringHandle @namespace, StringHandle name) =>
      @namespace.IsNil || Reader.GetString(@namespace).Length == 0 ? Reader.GetString(name) : Reader.GetString(@namespace) + "." + Reader.GetString(name);

    private string ExportedName(ExportedType type) => type.Implementation.Kind == HandleKind.ExportedType
      ? ExportedName(Reader.GetExportedType((ExportedTypeHandle) type.Implementation)) + "+" + Reader.GetString(type.Name) : Name(type.Namespace, type.Name);

    private EntityHandle ExportedScope(ExportedType type) =>
      type.Implementation.Kind == HandleKind.ExportedType ? ExportedScope(Reader.GetExportedType((ExportedTypeHandle) type.Implementation)) : type.Implementation;

    /// <summary>
    /// A generation after the first: the base's metadata with the deltas up to this one.
    /// </summary>
    private class Generation : IEncMetadataAccess
    {
      public Generation(MetadataAccess @base, IReadOnlyList<IEncMetadataAccess> deltas, IEncMetadataAccess last)
      {
        Base = @base;
        Deltas = deltas;
        GenerationNumber = last.Generation;
        EncId = last.EncId;
        EncBaseId = last.EncBaseId;
      }

      public MetadataAccess Base { get; }
      public MetadataReader Reader => Base.Reader;
      private int GenerationNumber { get; }
      int IEncMetadataAccess.Generation => GenerationNumber;
      public Guid EncId { get; }
      public Guid EncBaseId { get; }
      public IReadOnlyList<IEncMetadataAccess> Deltas { get; }
    }
  }

  /// <summary>
  /// Reads the IL bodies of an assembly's methods from its image.
  /// </summary>
  public class ImageBodyReader : IImageBodyReader
  {
    private readonly IMetadataAssembly myAssembly;
    private readonly PEReader myPeReader;

    public ImageBodyReader(IMetadataAssembly assembly, Stream image)
    {
      myAssembly = assembly;
      myPeReader = new PEReader(image);
    }

    public bool IsDisposed { get; private set; }

    public byte[] GetMethodBody(MetadataToken methodToken)
    {
      if (IsDisposed)
        throw new ObjectDisposedException(nameof(ImageBodyReader));
      var method = myAssembly.MetadataAccess.Reader.GetMethodDefinition(MetadataTokens.MethodDefinitionHandle((int) (methodToken.Value & 0x00FFFFFF)));
      return method.RelativeVirtualAddress == 0 ? null : myPeReader.GetMethodBody(method.RelativeVirtualAddress).GetILBytes();
    }

    public IMethodBody GetMethodBody(IMetadataMethod method)
    {
      if (IsDisposed)
        throw new ObjectDisposedException(nameof(ImageBodyReader));
      var definition = (MetadataMethod) method;
      var address = definition.Handle.IsNil ? 0 : definition.Definition.RelativeVirtualAddress;
      return address == 0 ? null : definition.Assembly.ReadBody(myPeReader.GetMethodBody(address), definition);
    }

    public void Dispose()
    {
      IsDisposed = true;
      myPeReader.Dispose();
    }
  }
}

namespace JetBrains.Metadata.EditAndContinue
{
  internal static class NamespaceAnchor { }
}

namespace JetBrains.Metadata.EditAndContinue.Writer
{
  using JetBrains.Metadata.Utils.PE;

  /// <summary>
  /// Writes an assembly's metadata: the image's block, then each delta's block in order.
  /// </summary>
  public static class MetadataWriter
  {
    public static void WriteMetadata(MetadataHeader header, IEncMetadataAccess metadata, BinaryWriter writer)
    {
      writer.Write(header.Metadata);
      foreach (var delta in metadata.Deltas.OfType<MetadataAccess>())
        writer.Write(delta.Bytes);
    }
  }
}

namespace JetBrains.Metadata.Debug.Pdb.PdbDefinition
{
  /// <summary>
  /// The IL range in which a hoisted local of a state machine is in scope: its start and length.
  /// </summary>
  public class StateMachineHoistedLocalScope
  {
    public StateMachineHoistedLocalScope(int startOffset, int length)
    {
      StartOffset = startOffset;
      Length = length;
    }

    public int StartOffset { get; }
    public int Length { get; }
    public int EndOffset => StartOffset + Length;
  }

  public class StateMachineHoistedLocalScopesData
  {
    public StateMachineHoistedLocalScopesData(StateMachineHoistedLocalScope[] scopes) => Scopes = scopes;
    public StateMachineHoistedLocalScope[] Scopes { get; }
  }

  /// <summary>
  /// The awaits of an async method: where each yields and resumes, and the method it resumes in.
  /// </summary>
  public class AsyncMethodSteppingInformationData
  {
    public AsyncMethodSteppingInformationData(int catchHandlerOffset, int[] yieldOffsets, int[] resumeOffsets, MetadataToken[] resumeMethods)
    {
      CatchHandlerOffset = catchHandlerOffset;
      YieldOffsets = yieldOffsets;
      ResumeOffsets = resumeOffsets;
      ResumeMethods = resumeMethods;
    }

    public int CatchHandlerOffset { get; }
    public int[] YieldOffsets { get; }
    public int[] ResumeOffsets { get; }
    public MetadataToken[] ResumeMethods { get; }
  }
}

namespace JetBrains.Metadata.Reader.Impl.CustomDebugInformation
{
  using JetBrains.Metadata.Debug.Pdb.PdbDefinition;

  public class WindowsPdbCustomDebugData
  {
    public StateMachineHoistedLocalScopesData StateMachineHoistedLocalScopes { get; set; }
  }

  /// <summary>
  /// Reads a method's custom debug information of a Windows PDB: a header, then records of a kind and a size each.
  /// </summary>
  public class WindowsPdbCustomDebugDataReader
  {
    private const byte StateMachineHoistedLocalScopesKind = 3;

    public WindowsPdbCustomDebugData ReadForMethod(StreamBinaryReader reader)
    {
      var result = new WindowsPdbCustomDebugData();
      reader.ReadByte();
      var count = reader.ReadByte();
      reader.ReadInt16();
      for (var i = 0; i < count; i++)
      {
        var start = reader.BaseStream.Position;
        reader.ReadByte();
        var kind = reader.ReadByte();
        reader.ReadInt16();
        var size = reader.ReadInt32();
        // Only hoisted local scope records are decoded. Records of the format's other kinds, such
        // as dynamic locals or Edit and Continue slot maps, are passed over, so they never reach
        // the result. The skip lands on the next record because start is taken before the record's
        // header, so the size is counted from the record's first byte.
        if (kind == StateMachineHoistedLocalScopesKind)
        {
          var scopes = new StateMachineHoistedLocalScope[reader.ReadInt32()];
          for (var j = 0; j < scopes.Length; j++)
          {
            var startOffset = reader.ReadInt32();
            scopes[j] = new StateMachineHoistedLocalScope(startOffset, reader.ReadInt32() - startOffset + 1);
          }
          result.StateMachineHoistedLocalScopes = new StateMachineHoistedLocalScopesData(scopes);
        }
        reader.BaseStream.Position = start + size;
      }
      return result;
    }
  }
}

namespace Microsoft.CodeAnalysis.Debugging
{
  /// <summary>
  /// The kinds of custom debug information of portable PDBs, as the format defines them.
  /// </summary>
  public static class PortableCustomDebugInfoKinds
  {
    /// <summary>
    /// Only the hoisted local scopes kind is defined here. The Portable PDB format defines further
    /// kinds, such as dynamic local variables, tuple element names, embedded source and Source
    /// Link.
    /// </summary>
    public static readonly Guid StateMachineHoistedLocalScopes = new Guid("6DA9A61E-F8C7-4874-BE62-68BC5630DF71");
  }
}

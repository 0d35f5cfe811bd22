// Stand-in for the IDE platform's metadata library (JetBrains.Metadata.*): a small reader on System.Reflection.Metadata over real assembly files (types by token and name, method bodies),
// Edit and Continue deltas kept in order with the generation and ids read from each, and the debug information types the symbol readers fill
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils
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

    public bool Equals(MetadataToken other) => Value == other.Value;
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
    PortablePdb,
    EmbeddedPortablePdb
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

namespace JetBrains.Metadata.IL
{
  public class Instruction
  {
    public Instruction(int offset, ILOpCode opCode)
    {
      Offset = offset;
      OpCode = opCode;
    }

    public int Offset { get; }
    public ILOpCode OpCode { get; }
    public override string ToString() => $"IL_{Offset:X4}: {OpCode}";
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
    MetadataToken Token { get; }
  }

  public class NullType : IMetadataType
  {
    public static readonly NullType Instance = new NullType();
    public string FullyQualifiedName => "<null>";
    public MetadataToken Token => default;
  }

  public interface IMetadataTypeInfo
  {
    IMetadataType ToClassType();
  }

  public interface IMetadataAssemblyInternals
  {
    IMetadataType GetTypeFromToken(MetadataToken token);
    IMetadataTypeInfo GetTypeInfoFromToken(MetadataToken token);
    IMetadataType GetTypeFromQualifiedName(string qualifiedName, bool searchReferences);
  }

  public interface IImageBodyReader : IDisposable
  {
    /// <summary>
    /// The IL of a method's body, or null when the method has none.
    /// </summary>
    byte[] GetMethodBody(MetadataToken methodToken);
  }

  public interface IMetadataAssembly
  {
    IEncMetadataAccess MetadataAccess { get; }
    FileSystemPath Location { get; }
    IMetadataAssemblyInternals Internals { get; }
    IMetadataAssembly ApplyDelta(ILReaderMetadataAccess delta);
    IImageBodyReader CreateImageBodyReader();
  }
}

namespace JetBrains.Metadata.Reader.Impl
{
  using JetBrains.Metadata.Access.ILReader;

  /// <summary>
  /// Loads the metadata of assembly files.
  /// </summary>
  public static class MetadataLoader
  {
    public static IMetadataAssembly LoadFrom(FileSystemPath file)
    {
      using var stream = File.OpenRead(file.FullPath);
      return new MetadataAssembly(new MetadataAccess(stream), file);
    }

    public static IMetadataAssembly Load(byte[] image) => new MetadataAssembly(new MetadataAccess(new MemoryStream(image)), null);
  }

  /// <summary>
  /// An assembly's metadata: its first generation, and the deltas applied since, kept in order.
  /// </summary>
  public class MetadataAssembly : IMetadataAssembly, IMetadataAssemblyInternals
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

    public IMetadataAssembly ApplyDelta(ILReaderMetadataAccess delta) =>
      new MetadataAssembly(new Generation(myBase, MetadataAccess.Deltas.Append(delta).ToList(), delta), Location == null ? null : Location);

    private MetadataAssembly(Generation generation, FileSystemPath location)
    {
      myBase = generation.Base;
      MetadataAccess = generation;
      Location = location;
    }

    public IImageBodyReader CreateImageBodyReader() => new ImageBodyReader(this, File.OpenRead(Location.FullPath));

    private MetadataReader Reader => myBase.Reader;

    public IMetadataType GetTypeFromToken(MetadataToken token)
    {
      var handle = MetadataTokens.EntityHandle((int) token.Value);
      switch (handle.Kind)
      {
        case HandleKind.TypeDefinition:
          var definition = Reader.GetTypeDefinition((TypeDefinitionHandle) handle);
          return new MetadataType(FullName(definition), token);
        case HandleKind.TypeReference:
          var reference = Reader.GetTypeReference((TypeReferenceHandle) handle);
          var name = (reference.Namespace.IsNil ? "" : Reader.GetString(reference.Namespace) + ".") + Reader.GetString(reference.Name);
          return GetTypeFromQualifiedName(name, false);
        default:
          return null;
      }
    }

    public IMetadataTypeInfo GetTypeInfoFromToken(MetadataToken token) => new TypeInfo(GetTypeFromToken(token));

    public IMetadataType GetTypeFromQualifiedName(string qualifiedName, bool searchReferences)
    {
      foreach (var handle in Reader.TypeDefinitions)
      {
        var definition = Reader.GetTypeDefinition(handle);
        if (FullName(definition) == qualifiedName)
          return new MetadataType(qualifiedName, new MetadataToken((uint) MetadataTokens.GetToken(handle)));
      }
      return NullType.Instance;
    }

    private string FullName(TypeDefinition definition)
    {
      var name = Reader.GetString(definition.Name);
      var declaring = definition.GetDeclaringType();
      if (!declaring.IsNil)
        return FullName(Reader.GetTypeDefinition(declaring)) + "+" + name;
      return definition.Namespace.IsNil || Reader.GetString(definition.Namespace).Length == 0 ? name : Reader.GetString(definition.Namespace) + "." + name;
    }

    private class MetadataType : IMetadataType
    {
      public MetadataType(string fullyQualifiedName, MetadataToken token)
      {
        FullyQualifiedName = fullyQualifiedName;
        Token = token;
      }

      public string FullyQualifiedName { get; }
      public MetadataToken Token { get; }
      public override string ToString() => FullyQualifiedName;
    }

    private class TypeInfo : IMetadataTypeInfo
    {
      private readonly IMetadataType myType;
      public TypeInfo(IMetadataType type) => myType = type;
      public IMetadataType ToClassType() => myType;
    }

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
    public static readonly Guid StateMachineHoistedLocalScopes = new Guid("6DA9A61E-F8C7-4874-BE62-68BC5630DF71");
  }
}

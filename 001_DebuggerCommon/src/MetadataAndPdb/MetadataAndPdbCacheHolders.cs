/*
 * Reads module metadata from files into forms that Roslyn and the debugger consume.
 * MetadataAndPdbHolderHolder bundles metadata bytes, a PDB and flags, with Deconstruct for
 * tuple-style unpacking. MetadataUtil reads MVIDs and builds Roslyn module and assembly metadata
 * registered with a caller's lifetime. RoslynMetadataReferenceCache keeps that metadata per path
 * and turns it into aliased references.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.DataStructures.Caches;
using JetBrains.Util.Logging;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Emit;

namespace Debugger.Common.MetadataAndPdb
{
  public struct MetadataAndPdbHolderHolder
  {
    public byte[] Metadata { get; }
    public bool HasPeHeader { get; }
    public bool HasPdb { get; }
    public byte[] Pdb { get; }
    public DebugInformationFormat PdbType { get; }


    public MetadataAndPdbHolderHolder(byte[] metadata, bool hasPeHeader, bool hasPdb, byte[] pdb,
      DebugInformationFormat pdbType)
    {
      Metadata = metadata;
      HasPeHeader = hasPeHeader;
      HasPdb = hasPdb;
      Pdb = pdb;
      PdbType = pdbType;
    }


    public void Deconstruct(out byte[] metadata, out bool hasPeHeader, out bool hasPdb, out byte[] pdb,
      out DebugInformationFormat pdbType)
    {
      metadata = Metadata;
      hasPeHeader = HasPeHeader;
      hasPdb = HasPdb;
      pdb = Pdb;
      pdbType = PdbType;
    }
  }


  public static class MetadataUtil
  {
    /// <summary>
    /// Any failure, such as a missing or non-PE file, yields Guid.Empty instead of an exception.
    /// </summary>
    public static Guid TryReadMvid([NotNull] string filePath)
    {
      try
      {
        return ReadMvid(filePath);
      }
      catch
      {
        return Guid.Empty;
      }
    }

    public static Guid ReadMvid([NotNull] string filePath)
    {
      using (var stream = File.OpenRead(filePath))
      using (var peReader = new PEReader(stream))
      {
        var md = peReader.GetMetadataReader();
        var mvidHandle = md.GetModuleDefinition().Mvid;
        return md.GetGuid(mvidHandle);
      }
    }


    [NotNull]
    public static unsafe ModuleMetadata CreateModuleMetadata(Lifetime lifetime,
      [NotNull] FileSystemPath file)
    {
      lifetime.ThrowIfNotAlive();

      using (var stream = file.OpenFileForReading())
      {
        // PrefetchMetadata reads the metadata into memory while the reader is constructed, so the
        // file stream can close when the using block ends. The PEReader is kept with the lifetime
        // because the ModuleMetadata points into its memory without owning it.
        var peReader = new PEReader(stream, PEStreamOptions.PrefetchMetadata).WithLifetime(lifetime);
        var metadata = peReader.GetMetadata();
        return ModuleMetadata.CreateFromMetadata((IntPtr) metadata.Pointer, metadata.Length)
          .WithLifetime(lifetime);
      }
    }

    [NotNull]
    public static AssemblyMetadata CreateAssemblyMetadata(Lifetime lifetime, [NotNull] FileSystemPath path)
    {
      lifetime.ThrowIfNotAlive();

      var main = CreateModuleMetadata(lifetime, path);

      // Additional modules of a multi-module assembly are loaded on request by name from the main
      // file's directory, under the same lifetime.
      var metadata = new AssemblyMetadata(main, moduleName => CreateModuleMetadata(lifetime, path.Directory / moduleName));

      return metadata.WithLifetime(lifetime);
    }
  }


  public class RoslynMetadataReferenceCache
  {
    public RoslynMetadataReferenceCache(Lifetime lifetime)
    {
      myCache = new LifetimeAwareCache<FileSystemPath, AssemblyMetadata>(lifetime);
    }


    [CanBeNull]
    public PortableExecutableReference GetMetadataReference(Lifetime lifetime, [NotNull] FileSystemPath path)
    {
      return GetMetadataReference(lifetime, path, ImmutableArray<string>.Empty);
    }

    [CanBeNull]
    public PortableExecutableReference GetMetadataReference(Lifetime lifetime, [NotNull] FileSystemPath path,
      ImmutableArray<string> aliases)
    {
      var metadataAssembly = GetMetadataAssembly(lifetime, path);
      // The manifest assembly's identity supplies the reference's display text. The null check
      // comes after this line, which is why the ?. guard is needed here.
      var fullName = metadataAssembly?.GetAssembly().Identity.GetDisplayName();

      if (metadataAssembly == null) return null;

      // Passes no documentation provider and default aliases, which WithAliases then replaces.
      // Interop types are not embedded, and the file path is recorded.
      return metadataAssembly.GetReference(null, default, false, path.FullPath, fullName)
        .WithAliases(aliases);
    }


    [CanBeNull]
    private AssemblyMetadata GetMetadataAssembly(Lifetime lifetime, [NotNull] FileSystemPath path)
    {
      // Looked up per path in the cache built with the constructor's lifetime, with
      // CreateAssemblyMetadata as the factory.
      return myCache.GetOrCreate(lifetime, path, CreateAssemblyMetadata);
    }

    [CanBeNull]
    private static AssemblyMetadata CreateAssemblyMetadata(Lifetime lifetime, [NotNull] FileSystemPath path)
    {
      try
      {
        // A missing file gives null, and any exception while reading is logged and also gives
        // null.
        return path.IsValidAndExistFile() ? MetadataUtil.CreateAssemblyMetadata(lifetime, path) : null;
      }
      catch (Exception e)
      {
        ourLogger.Error(e, "Filed to create assembly metadata");
        return null;
      }
    }


    private static readonly ILogger ourLogger = Logger.GetLogger<RoslynMetadataReferenceCache>();

    private readonly LifetimeAwareCache<FileSystemPath, AssemblyMetadata> myCache;
  }
}

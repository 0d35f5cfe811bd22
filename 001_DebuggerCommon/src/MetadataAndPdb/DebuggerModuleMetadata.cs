/*
 * Keeps a module's metadata model together with the byte image handed to readers, and rebuilds
 * that image when edit-and-continue deltas change the model. The original PE file read from disk
 * supplies the metadata header the rewritten bytes need. Each applied delta replaces
 * MetadataAssembly, regenerates Bytes and then fires MetadataChanged. ImageBodyReaderCookie picks
 * an IL body source lazily and releases it on dispose.
 */
using System;
using System.IO;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Metadata.EditAndContinue;
using JetBrains.Metadata.EditAndContinue.Writer;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Debugger.Common.MetadataAndPdb
{
  public class DebuggerModuleMetadata
  {
    public IMetadataAssembly MetadataAssembly { get; private set; }
    public byte[] Bytes { get; private set; }
    public bool IsFullAssembly { get; private set; }
    public ISignal<DebuggerModuleMetadata> MetadataChanged { get; } = new Signal<DebuggerModuleMetadata>();
    [CanBeNull] public PEFile OriginalPeFile { get; }
    [CanBeNull] public FileSystemPath AssemblyLocation { get; }


    public DebuggerModuleMetadata([NotNull] IMetadataAssembly metadataAssembly, [CanBeNull] byte[] bytes,
      bool isFullAssembly, [CanBeNull] FileSystemPath assemblyLocation)
    {
      MetadataAssembly = metadataAssembly;
      Bytes = bytes;
      IsFullAssembly = isFullAssembly;
      AssemblyLocation = assemblyLocation;
      OriginalPeFile = TryGetOriginalPeFile(assemblyLocation);

      // A model already past generation zero no longer matches the given bytes, so they are
      // regenerated at once, using the original PE header.
      if (OriginalPeFile != null && MetadataAssembly.MetadataAccess is IEncMetadataAccess encMetadata &&
          encMetadata.Generation > 0)
      {
        UpdateBytes();
      }
    }


    [CanBeNull]
    private static PEFile TryGetOriginalPeFile([CanBeNull] FileSystemPath assemblyLocation)
    {
      // Missing or invalid paths give null, and any read failure is logged and also gives null, so
      // the metadata still works without an on-disk image.
      if (!assemblyLocation.IsValidAndExistFile()) return null;

      try
      {
        using (var stream = assemblyLocation.OpenFileForReading())
          return new PEFile(new StreamBinaryReader(stream));
      }
      catch (Exception e)
      {
        ourLogger.Error(e, $"Failed to get pe file for assembly: {assemblyLocation}");
        return null;
      }
    }


    public void ApplyDelta([NotNull] Stream delta)
    {
      if (OriginalPeFile == null) throw new InvalidOperationException("OriginalPeFile is null");
      if (MetadataAssembly == null) throw new InvalidOperationException("MetadataAssembly is null");

      // Non-EnC metadata, and deltas built against a different EncId base, are ignored silently:
      // nothing changes and no signal fires.
      if (!(MetadataAssembly.MetadataAccess is IEncMetadataAccess encMetadata))
      {
        return;
      }

      var reader = new ILReaderMetadataAccess(delta, null, DateTime.Now);

      if (encMetadata.EncId != reader.EncBaseId)
      {
        return;
      }

      UpdateMetadata(reader);
      // The bytes are rewritten from the new model, and listeners are told only after both the
      // model and the bytes are current.
      UpdateBytes();

      MetadataChanged.Fire(this);
    }

    private void UpdateMetadata(ILReaderMetadataAccess access)
    {
      MetadataAssembly = MetadataAssembly.ApplyDelta(access);
    }


    private void UpdateBytes()
    {
      using (var stream = new MemoryStream())
      using (var writer = new BinaryWriter(stream))
      {
        // Only the metadata is written, not a full PE image, which is why IsFullAssembly becomes
        // false.
        MetadataWriter.WriteMetadata(OriginalPeFile.MetadataHeader, MetadataAssembly.MetadataAccess, writer);
        Bytes = stream.ToArray();
        IsFullAssembly = false;
      }
    }

    public ImageBodyReaderCookie CreateImageBodyReader() => new ImageBodyReaderCookie(this);


    private static readonly ILogger ourLogger = Logger.GetLogger<DebuggerModuleMetadata>();
  }


  public class ImageBodyReaderCookie : IDisposable
  {
    /// <summary>
    /// Built on first access from the state the metadata has at that moment; Lazy keeps that reader
    /// even if the metadata changes later.
    /// </summary>
    [CanBeNull] public IImageBodyReader Reader => myLazyReader.Value;


    private readonly DebuggerModuleMetadata myMetadata;
    private readonly LifetimeDefinition myDef;
    private readonly Lazy<IImageBodyReader> myLazyReader;


    public ImageBodyReaderCookie(DebuggerModuleMetadata metadata)
    {
      myMetadata = metadata;
      myDef = new LifetimeDefinition();
      myLazyReader = new Lazy<IImageBodyReader>(TryCreateImageBodyReader);
    }

    [CanBeNull]
    private IImageBodyReader TryCreateImageBodyReader()
    {
      // Once the cookie is disposed, a reader that was not yet created is no longer built.
      if (myDef.Lifetime.IsNotAlive) return null;

      if (myMetadata.IsFullAssembly)
      {
        var stream = new MemoryStream(myMetadata.Bytes).WithLifetime(myDef.Lifetime);
        return new ImageBodyReader(myMetadata.MetadataAssembly, stream).WithLifetime(myDef.Lifetime);
      }

      // After edit-and-continue changes, with only metadata bytes held, neither file source is
      // used and null is returned.
      if (myMetadata.MetadataAssembly.MetadataAccess is IEncMetadataAccess encMetadata && encMetadata.Generation != 0)
        return null;

      if (myMetadata.MetadataAssembly.Location != null)
        return myMetadata.MetadataAssembly.CreateImageBodyReader().WithLifetime(myDef.Lifetime);

      if (myMetadata.AssemblyLocation != null && myMetadata.AssemblyLocation.IsValidAndExistFile())
      {
        var stream = myMetadata.AssemblyLocation.OpenFileForReading().WithLifetime(myDef.Lifetime);
        return new ImageBodyReader(myMetadata.MetadataAssembly, stream).WithLifetime(myDef.Lifetime);
      }

      return null;
    }


    /// <summary>
    /// Terminates the lifetime that the streams and the reader were registered with through
    /// WithLifetime.
    /// </summary>
    public void Dispose() => myDef.Terminate();
  }
}

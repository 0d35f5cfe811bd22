using System;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using Microsoft.DiaSymReader.PortablePdb;

namespace Debugger.Common.SymReaders
{
  /// <summary>
  /// The metadata a symbol reader of a module reads its tokens against.
  /// </summary>
  public interface IMetadataImportHolder
  {
    Guid Mvid { get; }
    [CanBeNull] IMetadataAssembly MetadataAssembly { get; }
  }

  public class MetadataImportHolder : IMetadataImportHolder
  {
    public static readonly IMetadataImportHolder Empty = new MetadataImportHolder(null, Guid.Empty);

    private MetadataImportHolder([CanBeNull] IMetadataAssembly metadataAssembly, Guid mvid)
    {
      MetadataAssembly = metadataAssembly;
      Mvid = mvid;
    }

    public MetadataImportHolder(Lifetime lifetime, IMetadataImport metadataImport, Guid mvid) : this(null, mvid)
    {
    }

    public Guid Mvid { get; }
    public IMetadataAssembly MetadataAssembly { get; }

    /// <summary>
    /// The metadata read from the module's bytes, a whole image or its metadata alone.
    /// </summary>
    public static IMetadataImportHolder Create(Lifetime lifetime, byte[] bytes, bool isFullAssembly)
    {
      var assembly = MetadataLoader.Load(bytes);
      return new MetadataImportHolder(assembly, assembly.Mvid);
    }
  }
}

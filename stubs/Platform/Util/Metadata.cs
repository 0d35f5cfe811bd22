// Stand-in for the shared libraries' hash algorithm ids, target platforms and document checksums (JetBrains.Metadata.*, JetBrains.Common.Ide.Core.DocumentsMarkup)
using System;
using System.IO;
using System.Security.Cryptography;
using JetBrains.Application;

namespace JetBrains.Metadata.Debug
{
  /// <summary>
  /// The ids the PDB format gives its document checksum algorithms.
  /// </summary>
  public static class HashAlgorithms
  {
    public static readonly Guid Md5 = new Guid("406ea660-64cf-4c82-b6f0-42d48172a799");
    public static readonly Guid Sha1 = new Guid("ff1816ec-aa5e-4d10-87f7-6f4963833460");
    public static readonly Guid Sha256 = new Guid("8829d00f-11b8-4213-878b-770e8597ac16");
  }
}

namespace JetBrains.Metadata.Access
{
  public enum TargetPlatform
  {
    X86,
    X64
  }
}

namespace JetBrains.Common.Ide.Core.DocumentsMarkup
{
  using JetBrains.Metadata.Debug;

  public interface IDocumentChecksumsCalculator
  {
    byte[] Checksum(Stream stream, Guid algorithm);
  }

  [ShellComponent]
  public class DocumentChecksumsCalculator : IDocumentChecksumsCalculator
  {
    public byte[] Checksum(Stream stream, Guid algorithm)
    {
      using HashAlgorithm hash = algorithm == HashAlgorithms.Sha1 ? SHA1.Create() : algorithm == HashAlgorithms.Sha256 ? SHA256.Create() :
        algorithm == HashAlgorithms.Md5 ? MD5.Create() : throw new ArgumentException("Unknown checksum algorithm " + algorithm);
      return hash.ComputeHash(stream);
    }
  }
}

namespace JetBrains.ProfilingInstance
{
  public interface IMeasureProfilingInstance
  {
  }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Util;
using Microsoft.DiaSymReader;

namespace Debugger.Common.PathResolution
{
  public static class DebugPathsUtils
  {
    private static readonly PathResolutionManager ourPaths = new PathResolutionManager();

    /// <summary>
    /// The candidate sharing the longest run of trailing path segments with the path; on a tie the first.
    /// </summary>
    public static string GetNearestPath(string path, IEnumerable<string> candidates)
    {
      var segments = Split(path);
      return candidates.OrderByDescending(candidate => CommonSuffixLength(segments, Split(candidate))).FirstOrDefault();
    }

    /// <summary>
    /// Cuts the common trailing segments off both paths, e.g. C:\build\src\a.cs and /home/u/src/a.cs give C:\build and /home/u.
    /// </summary>
    public static (FileSystemPath, FileSystemPath) GetPrefixMapping(string symbolPath, string userPath)
    {
      var symbolSegments = Split(symbolPath);
      var userSegments = Split(userPath);
      var common = Math.Min(CommonSuffixLength(symbolSegments, userSegments), Math.Min(symbolSegments.Length, userSegments.Length) - 1);
      return (Prefix(symbolPath, symbolSegments.Length - common), Prefix(userPath, userSegments.Length - common));
    }

    private static FileSystemPath Prefix(string path, int segmentCount)
    {
      var result = FileSystemPath.Parse(path);
      for (var i = Split(path).Length; i > segmentCount; i--)
        result = result.Parent;
      return result;
    }

    /// <summary>
    /// The path on this machine of a document the symbols name: a file URL becomes its local path, any other name is taken as it is.
    /// </summary>
    public static IUserDebugPath ResolveUserPathOrConvertUrl(this ISymbolUrl url)
    {
      var path = Uri.TryCreate(url.OriginUrl, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : url.OriginUrl;
      return ourPaths.CreateUserPathFrom(path);
    }

    public static bool ExistsOnDebugMachine(this IUserDebugPath path) => !string.IsNullOrEmpty(path.Path) && File.Exists(path.Path);

    private static string[] Split(string path) => path.Split(new[] {'/', '\\'}, StringSplitOptions.RemoveEmptyEntries);

    private static int CommonSuffixLength(string[] first, string[] second)
    {
      var length = 0;
      while (length < first.Length && length < second.Length &&
             string.Equals(first[first.Length - 1 - length], second[second.Length - 1 - length], StringComparison.OrdinalIgnoreCase))
        length++;
      return length;
    }
  }
}

namespace Debugger.Common.ManagedSymbols
{
  public static class ManagedSymbolReaderUtil
  {
    /// <summary>
    /// The document names of the portable PDBs in the directory and below.
    /// </summary>
    public static Task<IEnumerable<string>> GetAllDocumentNamesForDirectoryAsync(FileSystemPath directory) => Task.Run(() =>
      Directory.EnumerateFiles(directory.FullPath, "*.pdb", SearchOption.AllDirectories).SelectMany(ReadDocumentNames).ToList().AsEnumerable());

    private static IEnumerable<string> ReadDocumentNames(string pdbPath)
    {
      using var stream = File.OpenRead(pdbPath);
      using var provider = System.Reflection.Metadata.MetadataReaderProvider.FromPortablePdbStream(stream);
      var reader = provider.GetMetadataReader();
      return reader.Documents.Select(handle => reader.GetString(reader.GetDocument(handle).Name)).ToList();
    }
  }
}

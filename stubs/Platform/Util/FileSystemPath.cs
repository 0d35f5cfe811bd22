// Stand-in for the IDE platform's file system paths (JetBrains.Util.FileSystemPath)
using System;
using System.IO;

namespace JetBrains.Util
{
  public class FileSystemPath : IEquatable<FileSystemPath>
  {
    public enum Existence
    {
      Missing,
      File,
      Directory
    }

    public static readonly FileSystemPath Empty = new FileSystemPath("");

    private FileSystemPath(string fullPath)
    {
      FullPath = fullPath;
    }

    public string FullPath { get; }

    public bool IsEmpty => FullPath.Length == 0;

    public string Name => Path.GetFileName(FullPath);

    public string NameWithoutExtension => Path.GetFileNameWithoutExtension(FullPath);

    public string ExtensionNoDot => Path.GetExtension(FullPath).TrimStart('.');

    public FileSystemPath Parent => IsEmpty ? Empty : TryParse(Path.GetDirectoryName(FullPath));

    public FileSystemPath Directory => Parent;

    public Existence Exists =>
      File.Exists(FullPath) ? Existence.File : System.IO.Directory.Exists(FullPath) ? Existence.Directory : Existence.Missing;

    public bool ExistsFile => Exists == Existence.File;

    public bool ExistsDirectory => Exists == Existence.Directory;

    public static FileSystemPath Parse(string path)
    {
      if (string.IsNullOrEmpty(path))
        return Empty;
      var normalized = path.Replace('\\', Path.DirectorySeparatorChar);
      if (normalized.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        throw new ArgumentException("Invalid path: " + path);
      return new FileSystemPath(normalized.Length > 1 ? normalized.TrimEnd(Path.DirectorySeparatorChar) : normalized);
    }

    public static FileSystemPath TryParse(string path)
    {
      try
      {
        return Parse(path);
      }
      catch (Exception)
      {
        return Empty;
      }
    }

    public FileSystemPath Combine(string relative) => Parse(Path.Combine(FullPath, relative.Replace('\\', Path.DirectorySeparatorChar)));

    public FileSystemPath Combine(RelativePath relative) => Combine(relative.FullPath);

    public static FileSystemPath operator /(FileSystemPath path, string relative) => path.Combine(relative);

    public static FileSystemPath operator /(FileSystemPath path, RelativePath relative) => path.Combine(relative);

    public FileSystemPath ChangeExtension(string extension) => Parse(Path.ChangeExtension(FullPath, extension));

    public FileSystemPath AddSuffix(string suffix) => Parse(FullPath + suffix);

    public void CreateDirectory() => System.IO.Directory.CreateDirectory(FullPath);

    public bool Equals(FileSystemPath other) => other is not null && FullPath == other.FullPath;

    public override bool Equals(object obj) => Equals(obj as FileSystemPath);

    public override int GetHashCode() => FullPath.GetHashCode();

    public static bool operator ==(FileSystemPath a, FileSystemPath b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(FileSystemPath a, FileSystemPath b) => !(a == b);

    public override string ToString() => FullPath;
  }

  public static class FileSystemPathEx
  {
    public static bool IsValidAndExistFile(this FileSystemPath path) => path != null && !path.IsEmpty && path.ExistsFile;

    public static System.IO.Stream OpenFileForReading(this FileSystemPath path) => System.IO.File.OpenRead(path.FullPath);

    public static bool IsNullOrEmpty(this FileSystemPath path) => path == null || path.IsEmpty;

    public static void AssertIsAbsolute(this FileSystemPath path)
    {
      if (!Path.IsPathFullyQualified(path.FullPath))
        throw new InvalidOperationException($"The path {path.QuoteIfNeeded()} is not absolute");
    }

    /// <summary>
    /// Throws when the path holds characters this system does not allow in a path.
    /// </summary>
    public static void AssertIsOSCompatible(this FileSystemPath path)
    {
      if (path.FullPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        throw new InvalidOperationException($"The path {path.QuoteIfNeeded()} is not valid on this system");
    }

    public static string QuoteIfNeeded(this FileSystemPath path) => path.FullPath.QuoteIfNeeded();

    /// <summary>
    /// The path relative to the prefix, which is one of its parents (or itself).
    /// </summary>
    public static RelativePath RemovePrefix(this FileSystemPath path, FileSystemPath prefix) => RelativePath.Parse(path.FullPath.Substring(prefix.FullPath.Length));

    public static T ReadStream<T>(this FileSystemPath path, Func<Stream, T> read)
    {
      using (var stream = File.OpenRead(path.FullPath))
        return read(stream);
    }
  }

  public class RelativePath : IEquatable<RelativePath>
  {
    private RelativePath(string fullPath)
    {
      FullPath = fullPath;
    }

    public string FullPath { get; }

    public static RelativePath Parse(string path) => new RelativePath(path.Replace('\\', '/').Trim('/'));

    public bool Equals(RelativePath other) => other is not null && string.Equals(FullPath, other.FullPath, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object obj) => Equals(obj as RelativePath);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(FullPath);

    public override string ToString() => FullPath;
  }
}

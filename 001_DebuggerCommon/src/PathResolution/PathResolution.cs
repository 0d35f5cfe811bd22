/*
 * Models a document's path two ways, as the symbols record it and as the user's machine has it,
 * each with a case-insensitive file name. PathResolutionManager matches the two by comparing whole
 * paths after turning backslashes into slashes, ignoring case. SymbolUrl equality and hashing use
 * the same rule, so equal URLs share a hash.
 */
using System;
using System.IO;
using JetBrains.Annotations;

namespace Debugger.Common.PathResolution
{
  /// <summary>
  /// The file name of a path, compared without case.
  /// </summary>
  public readonly struct ShortName : IEquatable<ShortName>
  {
    /// <summary>
    /// Backslashes become slashes first so the file name is split out of Windows paths on any
    /// platform, e.g. C:\src\A.cs gives A.cs.
    /// </summary>
    public ShortName([NotNull] string path) => Name = Path.GetFileName(path.Replace('\\', '/'));

    public static ShortName Create([NotNull] string path) => new ShortName(path);

    public string Name { get; }

    public bool Equals(ShortName other) => string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object obj) => obj is ShortName other && Equals(other);
    /// <summary>
    /// A default ShortName has a null Name, which is hashed as the empty string. The comparer
    /// agrees with Equals, so A.cs and a.CS hash alike.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? "");
    public override string ToString() => Name;
  }

  /// <summary>
  /// A document's path as the symbols hold it.
  /// </summary>
  public interface ISymbolUrl : global::Debugger.Common.ManagedSymbols.IManagedSymbolUrl
  {
    string OriginUrl { get; }
    ShortName ShortName { get; }
    bool Match(ISymbolUrl other);
  }

  /// <summary>
  /// A document's path as the user's machine has it.
  /// </summary>
  public interface IUserDebugPath
  {
    string Path { get; }
    ShortName ShortName { get; }
  }

  public interface IPathResolutionManager
  {
    ISymbolUrl CreateSymbolUrl([NotNull] string originUrl);
    IUserDebugPath CreateUserPathFrom([NotNull] string path);
    bool Matches([NotNull] ISymbolUrl url, [NotNull] IUserDebugPath userPath);
  }

  /// <summary>
  /// Paths compared whole, without case and with either separator.
  /// </summary>
  public class PathResolutionManager : IPathResolutionManager
  {
    private static string Normalize(string path) => path.Replace('\\', '/');

    public ISymbolUrl CreateSymbolUrl(string originUrl) => new SymbolUrl(originUrl);

    public IUserDebugPath CreateUserPathFrom(string path) => new UserDebugPath(path);

    /// <summary>
    /// No other normalization is done: C:\src\a.cs matches c:/SRC/A.CS, but not src/a.cs or
    /// C:/src/./a.cs.
    /// </summary>
    public bool Matches(ISymbolUrl url, IUserDebugPath userPath) => string.Equals(Normalize(url.OriginUrl), Normalize(userPath.Path), StringComparison.OrdinalIgnoreCase);

    private class SymbolUrl : ISymbolUrl
    {
      public SymbolUrl(string originUrl)
      {
        OriginUrl = originUrl;
        ShortName = new ShortName(originUrl);
      }

      public string OriginUrl { get; }
      public ShortName ShortName { get; }
      public bool Match(ISymbolUrl other) => other != null && string.Equals(Normalize(OriginUrl), Normalize(other.OriginUrl), StringComparison.OrdinalIgnoreCase);
      public override bool Equals(object obj) => obj is ISymbolUrl other && Match(other);
      /// <summary>
      /// Hashed on the normalized path with the same comparer as Match, so URLs that Match have
      /// equal hashes.
      /// </summary>
      public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Normalize(OriginUrl));
      public override string ToString() => OriginUrl;
    }

    private class UserDebugPath : IUserDebugPath
    {
      public UserDebugPath(string path)
      {
        Path = path;
        ShortName = new ShortName(path);
      }

      public string Path { get; }
      public ShortName ShortName { get; }
      public override string ToString() => Path;
    }
  }
}

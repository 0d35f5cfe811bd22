// Stand-in for the IDE platform's target framework identifiers (JetBrains.Util.Dotnet.TargetFrameworkIds)
using System;

namespace JetBrains.Util.Dotnet.TargetFrameworkIds
{
  public class TargetFrameworkId : IEquatable<TargetFrameworkId>
  {
    private TargetFrameworkId(string uniqueString)
    {
      UniqueString = uniqueString;
    }

    /// <summary>
    /// The framework's moniker, e.g. net8.0 or net48.
    /// </summary>
    public string UniqueString { get; }

    public static TargetFrameworkId Create(string moniker) => new TargetFrameworkId(moniker);

    public bool Equals(TargetFrameworkId other) => other is not null && string.Equals(UniqueString, other.UniqueString, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object obj) => Equals(obj as TargetFrameworkId);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(UniqueString);

    public override string ToString() => UniqueString;
  }

  public static class TargetFrameworkPresentableNameProvider
  {
    public static string GetShortName(TargetFrameworkId framework) => framework.UniqueString;
  }
}

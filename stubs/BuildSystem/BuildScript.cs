// Stand-in for the product build system's steps, artifacts and subplatforms (JetBrains.Build, JetBrains.Application.BuildScript)
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;

namespace JetBrains.Build
{
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class BuildStepAttribute : Attribute
  {
  }
}

namespace JetBrains.Application.BuildScript
{
  public class ProductHomeDirArtifact
  {
    public ProductHomeDirArtifact(FileSystemPath productHomeDir)
    {
      ProductHomeDir = productHomeDir;
    }

    public FileSystemPath ProductHomeDir { get; }
  }

  public static class GlobalDefines
  {
    public static string SemanticVersion => typeof(GlobalDefines).Assembly.GetName().Version.ToString(3);
  }
}

namespace JetBrains.Application.BuildScript.Application
{
  public class ProductNameAndVersionArtifact
  {
    public ProductNameAndVersionArtifact(string companyNameShort, string companyNameFull, string productName, string version)
    {
      CompanyNameShort = companyNameShort;
      CompanyNameFull = companyNameFull;
      ProductName = productName;
      Version = version;
    }

    public string CompanyNameShort { get; }
    public string CompanyNameFull { get; }
    public string ProductName { get; }
    public string Version { get; }
  }

  public static class CoreImages
  {
    public const string GenericProductIcon = "GenericProductIcon";
  }
}

namespace JetBrains.Application.BuildScript.Solution
{
  public class SubplatformName : IEquatable<SubplatformName>
  {
    public SubplatformName(RelativePath relativePath)
    {
      RelativePath = relativePath;
    }

    public SubplatformName(string relativePath) : this(RelativePath.Parse(relativePath))
    {
    }

    public RelativePath RelativePath { get; }

    public bool Equals(SubplatformName other) => other is not null && RelativePath.Equals(other.RelativePath);

    public override bool Equals(object obj) => Equals(obj as SubplatformName);

    public override int GetHashCode() => RelativePath.GetHashCode();

    public override string ToString() => RelativePath.ToString();
  }

  public class AllAssembliesOnSources
  {
    private readonly HashSet<SubplatformName> mySubplatforms;

    public AllAssembliesOnSources(params SubplatformName[] subplatforms)
    {
      mySubplatforms = new HashSet<SubplatformName>(subplatforms);
    }

    public bool Has(SubplatformName subplatform) => mySubplatforms.Contains(subplatform);
  }
}

namespace JetBrains.Application.BuildScript.DepsJson
{
  public class DepsJsonFile
  {
    public string Host { get; set; }
    public SubplatformName Subplatform { get; set; }
  }
}

namespace JetBrains.Application.BuildScript.Compile
{
  public class SubplatformFileForPackagingFast
  {
    public SubplatformFileForPackagingFast(SubplatformName subplatform, RelativePath relativePath, Util.Storage.ImmutableFileItem file)
    {
      Subplatform = subplatform;
      RelativePath = relativePath;
      File = file;
    }

    public SubplatformName Subplatform { get; }
    public RelativePath RelativePath { get; }
    public Util.Storage.ImmutableFileItem File { get; }
  }
}

namespace JetBrains.Util.Storage
{
  public class ImmutableFileItem
  {
    public ImmutableFileItem(string name, byte[] content)
    {
      Name = name;
      Content = content;
    }

    public string Name { get; }
    public byte[] Content { get; }

    public static ImmutableFileItem CreateFromDisk(FileSystemPath path) => new ImmutableFileItem(path.Name, File.ReadAllBytes(path.FullPath));
  }
}

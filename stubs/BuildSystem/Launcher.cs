// Stand-in for the product build system's native launcher generation (JetBrains.Application.BuildScript.Install.Launcher)
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Application.BuildScript.Install.Launcher.CommandSection;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Storage;

namespace JetBrains.Application.BuildScript.Install.Launcher.CommandSection
{
  public static class LauncherCommandLine
  {
    public enum Name
    {
      RequiredFrameworkVersion,
      StayInsideChildJob,
      UseDirectRuntimeArgs
    }
  }

  public class LauncherCommandLineBuilder
  {
    private readonly List<string> myArgs = new List<string>();

    public IReadOnlyList<string> Args => myArgs;

    public LauncherCommandLineBuilder AddArgsForRunningManagedMethodByAssemblyName(string assemblyName, string typeName, string methodName)
    {
      myArgs.Add("/AssemblyName=" + assemblyName);
      myArgs.Add("/TypeName=" + typeName);
      myArgs.Add("/MethodName=" + methodName);
      return this;
    }

    public LauncherCommandLineBuilder AddArg(LauncherCommandLine.Name name, string value = null)
    {
      myArgs.Add(value == null ? "/" + name : $"/{name}={value}");
      return this;
    }
  }
}

namespace JetBrains.Application.BuildScript.Install.Launcher
{
  public enum LauncherSubsystem
  {
    Console,
    Windows
  }

  public class LauncherConfig
  {
    public LauncherConfig(ProcessorArchitecture architecture, LauncherSubsystem subsystem)
    {
      Architecture = architecture;
      Subsystem = subsystem;
    }

    public ProcessorArchitecture Architecture { get; }
    public LauncherSubsystem Subsystem { get; }
  }

  public class LauncherInstallHelper
  {
    private readonly AllAssembliesOnSources myAllAssembliesOnSources;

    public LauncherInstallHelper(AllAssembliesOnSources allAssembliesOnSources)
    {
      myAllAssembliesOnSources = allAssembliesOnSources;
    }

    public class StuffingParams
    {
      public SubplatformName Subplatform { get; private set; }
      public LauncherConfig[] Configurations { get; private set; } = new LauncherConfig[0];
      public string AppIcon { get; private set; }
      public LauncherCommandLineBuilder CommandLine { get; private set; }
      public ProductNameAndVersionArtifact Product { get; private set; }

      public StuffingParams WithSubplatform(SubplatformName subplatform) => With(() => Subplatform = subplatform);
      public StuffingParams WithConfigurations(params LauncherConfig[] configurations) => With(() => Configurations = configurations);
      public StuffingParams WithAppIcon(string icon) => With(() => AppIcon = icon);
      public StuffingParams WithCommandLine(LauncherCommandLineBuilder commandLine) => With(() => CommandLine = commandLine);
      public StuffingParams WithProduct(ProductNameAndVersionArtifact product) => With(() => Product = product);

      private StuffingParams With(System.Action set)
      {
        set();
        return this;
      }
    }

    public Task<IReadOnlyCollection<SubplatformFileForPackagingFast>> EmbedInSubplatformAsync(Lifetime lifetime, StuffingParams stuffingParams, ILogger logger)
    {
      if (!myAllAssembliesOnSources.Has(stuffingParams.Subplatform))
        return Task.FromResult<IReadOnlyCollection<SubplatformFileForPackagingFast>>(new SubplatformFileForPackagingFast[0]);
      var files = stuffingParams.Configurations.Select(config =>
      {
        // The .exe made here is only UTF-8 text, one line each for product name, version,
        // subsystem and icon and then for each launcher argument, unlike the build system's native
        // launcher program with these settings embedded.
        var name = $"{stuffingParams.Product.ProductName}.{config.Architecture}.exe".ToLowerInvariant();
        var stuffing = string.Join("\n", new[] {stuffingParams.Product.ProductName, stuffingParams.Product.Version, config.Subsystem.ToString(), stuffingParams.AppIcon}
          .Concat(stuffingParams.CommandLine.Args));
        logger.Info($"Launcher {name} for {stuffingParams.Subplatform}");
        return new SubplatformFileForPackagingFast(stuffingParams.Subplatform, RelativePath.Parse(name), new ImmutableFileItem(name, Encoding.UTF8.GetBytes(stuffing)));
      }).ToList();
      return Task.FromResult<IReadOnlyCollection<SubplatformFileForPackagingFast>>(files);
    }
  }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Application.BuildScript.DepsJson;
using JetBrains.Application.BuildScript.Install.Launcher;
using JetBrains.Application.BuildScript.Install.Launcher.CommandSection;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.BuildScript
{
  public static class GenerateMsClrProcessEnumeratorLaunchers
  {
    /// <summary>
    /// Public so other code can refer to the same product name that is stamped into the launchers
    /// below.
    /// </summary>
    public static readonly string LauncherProductName = "RiderClrProcessEnumerator";

    [BuildStep]
    public static async Task<IReadOnlyCollection<SubplatformFileForPackagingFast>> CreateLaunchers(
      Lifetime lifetime,
      [NotNull] LauncherInstallHelper launcherInstallHelper,
      [NotNull] ILogger logger)
    {
      var launcherCommandLineBuilder = new LauncherCommandLineBuilder();
      // The assembly name, fully qualified type name and method name must match the worker's real
      // entry point, or the launcher will fail to start it.
      launcherCommandLineBuilder
        .AddArgsForRunningManagedMethodByAssemblyName(
          "JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker",
          "JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.EntryPoint",
          "Main");
      
      launcherCommandLineBuilder.AddArg(LauncherCommandLine.Name.RequiredFrameworkVersion,
        new Version(4, 0, 0, 0).ToString());
      launcherCommandLineBuilder.AddArg(LauncherCommandLine.Name.StayInsideChildJob);
      launcherCommandLineBuilder.AddArg(LauncherCommandLine.Name.UseDirectRuntimeArgs);
      var reSharperHostSubplatformName = new SubplatformName(@"ReSharperAutomationTools\src\ReSharperHost");
      
      // Two LauncherConfig entries are listed, so one launcher is produced for each of the two
      // listed architectures.
      var stuffingParams = new LauncherInstallHelper.StuffingParams()
          .WithSubplatform(reSharperHostSubplatformName)
          .WithConfigurations(
            new LauncherConfig(ProcessorArchitecture.Amd64, LauncherSubsystem.Windows),
            new LauncherConfig(ProcessorArchitecture.X86, LauncherSubsystem.Windows))
          .WithAppIcon(CoreImages.GenericProductIcon)
          .WithCommandLine(launcherCommandLineBuilder)
          .WithProduct(new ProductNameAndVersionArtifact("ExampleVendor", "ExampleVendor Ltd", LauncherProductName, GlobalDefines.SemanticVersion))
          ;
      
      // The lifetime is passed through, so the embedding work is bound to the build step's
      // lifetime.
      return await launcherInstallHelper.EmbedInSubplatformAsync(lifetime, stuffingParams, logger);
    }
  }
}

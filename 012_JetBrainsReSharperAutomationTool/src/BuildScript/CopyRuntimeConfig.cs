using System;
using System.Collections.Immutable;
using JetBrains.Annotations;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript;
using JetBrains.Util;
using JetBrains.Util.Storage;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.BuildScript
{
  public static class CopyRuntimeConfig
  {
    [BuildStep]
    public static void Run([NotNull] ProductHomeDirArtifact homedir,
      [NotNull] out CopyFileToOutputRequest[] copyRequests, 
      AllAssembliesOnSources allAssembliesOnSources)
    {
      var reSharperHostSubplatformName = new SubplatformName(RelativePath.Parse(@"ReSharperAutomationTools\src\ReSharperHost"));
      // The local function reads homedir only when it is invoked, at the array below, so the null
      // check that follows still runs before any use of homedir.
      CopyFileToOutputRequest CopyFileToOutputRequest(string fileName) => new CopyFileToOutputRequest(
        ImmutableFileItem.CreateFromDisk(homedir.ProductHomeDir / reSharperHostSubplatformName.RelativePath / "MsClrProcessEnumerator.Worker" / fileName),
        reSharperHostSubplatformName);
      if (homedir == null) throw new ArgumentNullException(nameof(homedir));
      
      if (!allAssembliesOnSources.Has(reSharperHostSubplatformName))
      {
        // The out parameter must be assigned on every path, so the absent case gives an empty
        // array rather than null.
        copyRequests = EmptyArray<CopyFileToOutputRequest>.Instance;
        return;
      }
      
      copyRequests = new[]
      {
        CopyFileToOutputRequest("JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.runtimeconfig.json"),
      };
    }
  }
}

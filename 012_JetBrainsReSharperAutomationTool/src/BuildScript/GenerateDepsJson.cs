using System.Collections.Generic;
using JetBrains.Application.BuildScript.DepsJson;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.Util;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.BuildScript
{
  public static class GenerateDepsJson
  {
    [BuildStep]
    public static IEnumerable<DepsJsonFile> Get(AllAssembliesOnSources allAssembliesOnSources)
    {
      var reSharperHostSubplatform = new SubplatformName(RelativePath.Parse(@"ReSharperAutomationTools\src\ReSharperHost"));
      // Being an iterator, the method yields zero or one DepsJsonFile, and the check runs only
      // once the result is enumerated.
      if (allAssembliesOnSources.Has(reSharperHostSubplatform))
      {
        yield return new DepsJsonFile
        {
          Host = "JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker", Subplatform = reSharperHostSubplatform
        };
      }
    }
  }
}

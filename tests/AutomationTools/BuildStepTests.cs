using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Install.Launcher;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Lifetimes;
using JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker;
using JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.BuildScript;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Xunit;

namespace Tests.AutomationTools
{
  public class BuildStepTests
  {
    /// <summary>
    /// The worker's namespace serves as the expected host name, as the runtimeconfig file prefix
    /// and as the prefix of the entry point type name.
    /// </summary>
    private static readonly string WorkerName = typeof(EntryPoint).Namespace;
    private static readonly SubplatformName ourHost = new SubplatformName("ReSharperAutomationTools/src/ReSharperHost");
    /// <summary>
    /// This set and the next share the "Other" subplatform, so any difference in a step's output
    /// comes from the host subplatform alone.
    /// </summary>
    private static readonly AllAssembliesOnSources ourWithHost = new AllAssembliesOnSources(new SubplatformName("Other"), ourHost);
    private static readonly AllAssembliesOnSources ourWithoutHost = new AllAssembliesOnSources(new SubplatformName("Other"));

    [Fact]
    public void DepsJsonIsGeneratedForTheWorkerHostOnly()
    {
      // Assert.Single fails on zero or on several files, so exactly one deps.json is expected even
      // though two subplatforms are present.
      var file = Assert.Single(GenerateDepsJson.Get(ourWithHost));
      Assert.Equal(WorkerName, file.Host);
      Assert.Equal(ourHost, file.Subplatform);
      Assert.Empty(GenerateDepsJson.Get(ourWithoutHost));
    }

    [Fact]
    public void RuntimeConfigIsCopiedFromTheProductHome()
    {
      // Searches the source tree for the shipped runtimeconfig and skips bin and obj build output;
      // Single demands exactly one match.
      var shipped = Directory.GetFiles(Path.Combine(Paths.SolutionDir(), "012_JetBrainsReSharperAutomationTool"), "*.runtimeconfig.json", SearchOption.AllDirectories)
        .Single(path => !path.Contains("/bin/") && !path.Contains("/obj/"));
      var home = Directory.CreateTempSubdirectory().FullName;
      // The temporary product home copies the subplatform path plus the worker folder, which is
      // where the copy step is expected to find the file.
      var workerDir = Path.Combine(home, "ReSharperAutomationTools/src/ReSharperHost/MsClrProcessEnumerator.Worker");
      Directory.CreateDirectory(workerDir);
      File.Copy(shipped, Path.Combine(workerDir, Path.GetFileName(shipped)));
      var homedir = new ProductHomeDirArtifact(FileSystemPath.Parse(home));

      // Requests come back through the out parameter instead of a return value; the same variable
      // is reused for the second run below.
      CopyRuntimeConfig.Run(homedir, out var requests, ourWithHost);
      var request = Assert.Single(requests);
      Assert.Equal(ourHost, request.Subplatform);
      // The expected name is built from the worker namespace, not from the shipped file's name, so
      // the step names the copy after the worker.
      Assert.Equal(WorkerName + ".runtimeconfig.json", request.File.Name);
      // The content must still parse as JSON with runtimeOptions.framework.name, so the file is
      // carried over as a .NET Core runtime config.
      var framework = JsonDocument.Parse(request.File.Content).RootElement.GetProperty("runtimeOptions").GetProperty("framework");
      Assert.Equal("Microsoft.NETCore.App", framework.GetProperty("name").GetString());

      // Uses the same populated home, so the empty result comes from the missing subplatform and
      // not from a missing file.
      CopyRuntimeConfig.Run(homedir, out requests, ourWithoutHost);
      Assert.Empty(requests);
    }

    [Fact]
    public void LaunchersRunTheWorkerEntryPointForBothBitnesses()
    {
      // CreateLaunchers is asynchronous; .Result blocks until it finishes, under an eternal
      // lifetime that never cancels it.
      var files = GenerateMsClrProcessEnumeratorLaunchers.CreateLaunchers(Lifetime.Eternal, new LauncherInstallHelper(ourWithHost), Logger.GetLogger<BuildStepTests>()).Result;

      var product = GenerateMsClrProcessEnumeratorLaunchers.LauncherProductName.ToLowerInvariant();
      // Names are lowercased and sorted, so the amd64 launcher is expected before the x86 one in
      // the comparison.
      Assert.Equal(new[] {product + ".amd64.exe", product + ".x86.exe"}, files.Select(file => file.RelativePath.FullPath).OrderBy(name => name));
      Assert.All(files, file => Assert.Equal(ourHost, file.Subplatform));
      // Checks only the first launcher; its bytes are decoded as UTF-8 and searched for the
      // switches that name the entry type, the method and the required framework.
      var stuffing = Encoding.UTF8.GetString(files.First().File.Content);
      Assert.Contains("/TypeName=" + WorkerName + ".EntryPoint", stuffing);
      Assert.Contains("/MethodName=Main", stuffing);
      Assert.Contains("/RequiredFrameworkVersion=4.0.0.0", stuffing);

      Assert.Empty(GenerateMsClrProcessEnumeratorLaunchers.CreateLaunchers(Lifetime.Eternal, new LauncherInstallHelper(ourWithoutHost), Logger.GetLogger<BuildStepTests>()).Result);
    }
  }
}

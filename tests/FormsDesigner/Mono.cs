/*
 * Locates the built designer executable and runs external programs for the designer tests.
 * RunSnippet wraps a statement body in a Main method, compiles it with mcs against the designer
 * executable and runs it under xvfb-run. Run is where processes start; it gives each one a chosen
 * TMPDIR and a MONO_PATH set to the designer's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.FormsDesigner
{
  internal static class Mono
  {
    /// <summary>
    /// Finds every FormsDesigner.exe under the build output and takes the most recently written, so
    /// the latest build wins when several configurations exist. First throws if none exists; the
    /// value is computed once, on first use.
    /// </summary>
    public static string DesignerExe { get; } = Directory
      .GetFiles(Path.Combine(Paths.SolutionDir(), "011_JetBrainsReSharperFeaturesWinFor", "bin"), "FormsDesigner.exe", SearchOption.AllDirectories)
      .OrderByDescending(File.GetLastWriteTimeUtc).First();

    public static string NewTempDir() => Directory.CreateTempSubdirectory().FullName;

    public static (int ExitCode, string Output) RunSnippet(string body, params string[] args)
    {
      var dir = NewTempDir();
      var source = Path.Combine(dir, "Snippet.cs");
      // [STAThread] because Windows Forms needs a single-threaded apartment on the main thread.
      File.WriteAllText(source, "using System; using System.CodeDom; using System.IO; using System.Windows.Forms; " +
                                "using JetBrains.ReSharper.Features.WinForms.Designer.External; " +
                                "static class Snippet { [STAThread] static void Main(string[] args) { " + body + " } }");
      var compiled = Run("mcs", $"-r:{DesignerExe} -r:System.Windows.Forms -r:System.Design -out:{dir}/Snippet.exe {source}", dir);
      Assert.Equal(0, compiled.ExitCode);
      // -a makes xvfb-run choose a free display number, so a busy display does not stop the run.
      return Run("xvfb-run", $"-a mono {dir}/Snippet.exe {string.Join(" ", args)}", dir);
    }

    public static (int ExitCode, string Output) Run(string file, string arguments, string tempDir)
    {
      var startInfo = new ProcessStartInfo(file, arguments) {RedirectStandardOutput = true, RedirectStandardError = true};
      startInfo.Environment["TMPDIR"] = tempDir;
      startInfo.Environment["MONO_PATH"] = Path.GetDirectoryName(DesignerExe);
      using var process = Process.Start(startInfo);
      // Both streams are drained asynchronously before waiting, so a child that fills one pipe
      // cannot block while this side waits for it to exit.
      var output = process.StandardOutput.ReadToEndAsync();
      var error = process.StandardError.ReadToEndAsync();
      // 120_000 ms is two minutes. On timeout the whole process tree, such as xvfb-run with its
      // display server and child, is killed before the assertion fails.
      var exited = process.WaitForExit(120_000);
      if (!exited)
        process.Kill(true);
      Assert.True(exited, "timed out: " + file + " " + arguments);
      // Output is all of stdout followed by all of stderr, not interleaved.
      return (process.ExitCode, output.Result + error.Result);
    }
  }
}

/*
 * Drives the Windows Forms designer executable end to end under Mono. Each test builds a form
 * description with a compiled snippet, runs the designer or a snippet under a virtual display, and
 * checks exit codes, console output and leftover temp folders. Tests that call the designer's
 * helpers directly do so through RunSnippet, which compiles against the designer executable. Every
 * process starts through Mono.Run, which points TMPDIR at the folder the test passes, so the
 * temp-folder checks look in that folder.
 */
using System.IO;
using Xunit;

namespace Tests.FormsDesigner
{
  /// <summary>
  /// The designer's windows are driven on a virtual display; they run alone, so that no other test's load or process environment reaches them.
  /// </summary>
  [CollectionDefinition(nameof(DesignerTests), DisableParallelization = true)]
  public class DesignerCollection
  {
  }

  [Collection(nameof(DesignerTests))]
  public class DesignerTests
  {
    /// <summary>
    /// Text the designer prints when a control fails to load because an EnvDTE assembly is missing;
    /// the EnvDTE test expects it in the output.
    /// </summary>
    private const string VsComparabilityMessage = "one or more controls are using Visual Studio related assemblies";
    /// <summary>
    /// Snippet body that builds a CodeDOM unit for class Sample.Form1 deriving from Form, with a
    /// button1 field that InitializeComponent creates, sets to "Hello" and adds to Controls, then
    /// writes the unit's serialized bytes to the path in args[0]. Tests reuse it with string
    /// replacements to swap the base type or the button type.
    /// </summary>
    private const string MakeForm =
      "var unit = new CodeCompileUnit(); var ns = new CodeNamespace(\"Sample\"); unit.Namespaces.Add(ns); " +
      "var type = new CodeTypeDeclaration(\"Form1\"); type.BaseTypes.Add(\"System.Windows.Forms.Form\"); ns.Types.Add(type); " +
      "type.Members.Add(new CodeMemberField(\"System.Windows.Forms.Button\", \"button1\")); " +
      "var init = new CodeMemberMethod { Name = \"InitializeComponent\" }; type.Members.Add(init); " +
      "var button = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), \"button1\"); " +
      "init.Statements.Add(new CodeAssignStatement(button, new CodeObjectCreateExpression(\"System.Windows.Forms.Button\"))); " +
      "init.Statements.Add(new CodeAssignStatement(new CodePropertyReferenceExpression(button, \"Text\"), new CodePrimitiveExpression(\"Hello\"))); " +
      "init.Statements.Add(new CodeMethodInvokeExpression(new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), \"Controls\"), \"Add\", button)); " +
      "File.WriteAllBytes(args[0], unit.Serialize()); ";

    [Fact]
    public void DesignerOpensTheFormAndRemovesItsTempFolderWhenClosed()
    {
      var dir = Mono.NewTempDir();
      var form = Path.Combine(dir, "form.bin");
      // The form file is produced by a separate compiled snippet, so this test also depends on
      // Serialize giving bytes the designer can read.
      Assert.Equal(0, Mono.RunSnippet(MakeForm, form).ExitCode);
      var session = Path.Combine(dir, "session");
      Directory.CreateDirectory(session);

      // Starts the designer in the background and waits up to 60 seconds for its "Form1 [Design]"
      // window. It lists the session folder while the designer is open, closes the window with
      // Alt+F4 and prints the designer's exit code. The brackets are escaped because xdotool
      // matches the name as a pattern.
      var script = $"mono {Mono.DesignerExe} {form} Text & P=$!; " +
                   "W=$(timeout 60 xdotool search --sync --name 'Form1 \\[Design\\]' | head -1); echo window=$W; " +
                   $"ls {session}; xdotool windowfocus --sync $W key alt+F4; wait $P; echo exit=$?";
      // With session as TMPDIR, the designer creates its WinFormsDesigner_ folder there; that
      // folder is what ls prints and what the last assertion requires to be gone.
      var (exitCode, output) = Mono.Run("xvfb-run", $"-a sh -c \"{script}\"", session);

      Assert.Equal(0, exitCode);
      // An empty window id here would mean the window never appeared before the timeout.
      Assert.Matches("window=\\d+", output);
      Assert.Contains("WinFormsDesigner_", output);
      Assert.Contains("exit=0", output);
      Assert.DoesNotContain(Directory.GetDirectories(session), d => Path.GetFileName(d).StartsWith("WinFormsDesigner"));
    }

    [Fact]
    public void DesignerEndsTheSessionWhenTheFormCannotLoad()
    {
      var dir = Mono.NewTempDir();
      var form = Path.Combine(dir, "form.bin");
      // Replacing the base type with Missing.Form gives a form the designer cannot resolve. The
      // test still expects a normal exit, some explanatory output and no leftover temp folder in
      // dir.
      Assert.Equal(0, Mono.RunSnippet(MakeForm.Replace("System.Windows.Forms.Form", "Missing.Form"), form).ExitCode);

      // With TMPDIR set to dir, any WinFormsDesigner folder the designer left behind would show up
      // there.
      var (exitCode, output) = Mono.Run("xvfb-run", $"-a mono {Mono.DesignerExe} {form}", dir);

      Assert.Equal(0, exitCode);
      Assert.NotEmpty(output.Trim());
      Assert.DoesNotContain(Directory.GetDirectories(dir), d => Path.GetFileName(d).StartsWith("WinFormsDesigner"));
    }

    [Fact]
    public void DesignerGivesTheComparabilityMessageForAControlThatNeedsEnvDte()
    {
      var dir = Mono.NewTempDir();
      // EnvDTE.dll is built only so Ctl.dll can compile against it, and is then deleted.
      // DteButton's constructor therefore reaches a type from an assembly that can no longer be
      // found.
      File.WriteAllText(Path.Combine(dir, "EnvDTE.cs"), "namespace EnvDTE { public class DTE { } }");
      File.WriteAllText(Path.Combine(dir, "Ctl.cs"), "namespace Ctl { public class DteButton : System.Windows.Forms.Button { public DteButton() { Use(); } void Use() { new EnvDTE.DTE(); } } }");
      Assert.Equal(0, Mono.Run("sh", $"-c \"cd {dir} && mcs -t:library EnvDTE.cs && mcs -t:library -r:EnvDTE.dll -r:System.Windows.Forms Ctl.cs && rm EnvDTE.dll\"", dir).ExitCode);
      var form = Path.Combine(dir, "form.bin");
      // The assembly-qualified name replaces both the field type and the created type, so the form
      // instantiates DteButton from Ctl.dll.
      Assert.Equal(0, Mono.RunSnippet(MakeForm.Replace("System.Windows.Forms.Button", "Ctl.DteButton, Ctl"), form).ExitCode);

      // Prepending dir to MONO_PATH lets Mono find Ctl.dll. sh expands $MONO_PATH from the
      // designer folder that Mono.Run puts in the environment.
      var (exitCode, output) = Mono.Run("xvfb-run", $"-a sh -c \"MONO_PATH={dir}:$MONO_PATH mono {Mono.DesignerExe} {form}\"", dir);

      Assert.Equal(0, exitCode);
      Assert.Contains(VsComparabilityMessage, output);
    }

    [Fact]
    public void DesignerRefusesWrongArgumentCounts()
    {
      var dir = Mono.NewTempDir();
      // An empty string passes no arguments and "a b c" passes three; the other tests start the
      // designer with one or two arguments, which it accepts.
      foreach (var args in new[] {"", "a b c"})
      {
        var (exitCode, output) = Mono.Run("mono", $"{Mono.DesignerExe} {args}", dir);
        Assert.Equal(1, exitCode);
        Assert.Contains("wrong args count", output);
      }
    }

    [Fact]
    public void SchedulerRunsQueuedActionsInOrderOnTheMessageLoop()
    {
      // Both actions are queued before Run, so neither runs until Run starts the message loop. The
      // first sees Application.MessageLoop as true; the second calls ExitThread, which makes Run
      // return so "after run" prints last.
      var (exitCode, output) = Mono.RunSnippet(
        "var app = new WinFormsApplication(); " +
        "app.Queue(() => Console.WriteLine(\"first \" + Application.MessageLoop)); " +
        "app.Queue(() => { Console.WriteLine(\"second\"); Application.ExitThread(); }); " +
        "Console.WriteLine(\"before run\"); app.Run(); Console.WriteLine(\"after run\");");
      Assert.Equal(0, exitCode);
      // \s+ between the lines accepts either kind of line ending.
      Assert.Matches("before run\\s+first True\\s+second\\s+after run", output);
    }

    [Fact]
    public void CompileUnitRoundTripsThroughBytesAndGivesCSharp()
    {
      var dir = Mono.NewTempDir();
      // MakeForm writes the bytes to args[0]; the same snippet then reads them back into a compile
      // unit and prints the C# that GenerateCode produces from it.
      var (exitCode, output) = Mono.RunSnippet(
        MakeForm + "Console.WriteLine(CodeDomExtensions.GenerateCode(File.ReadAllBytes(args[0]).TryGetCompileUnit()));",
        Path.Combine(dir, "form.bin"));
      Assert.Equal(0, exitCode);
      Assert.Contains("public class Form1 : System.Windows.Forms.Form", output);
      Assert.Contains("this.button1.Text = \"Hello\";", output);
    }

    [Fact]
    public void OnlyMissingEnvDteAssembliesAreVsRelatedErrors()
    {
      // Three cases. A list where only the second exception is a FileNotFoundException naming
      // EnvDTE gives True. A missing assembly of another name gives False. An exception of another
      // type whose message mentions EnvDTE also gives False.
      var (exitCode, output) = Mono.RunSnippet(
        "Console.WriteLine(string.Join(\",\", " +
        "VsComparabilityProcessor.HasVsRelatedErrors(new Exception[] {new InvalidOperationException(), new FileNotFoundException(\"Could not load file or assembly 'EnvDTE, Version=8.0.0.0'\")}), " +
        "VsComparabilityProcessor.HasVsRelatedErrors(new Exception[] {new FileNotFoundException(\"Could not load file or assembly 'Other'\")}), " +
        "VsComparabilityProcessor.HasVsRelatedErrors(new Exception[] {new InvalidOperationException(\"EnvDTE\")})));");
      Assert.Equal(0, exitCode);
      Assert.Contains("True,False,False", output);
    }
  }
}

/*
 * Tests the snapshot list actions (open, export, copy path, delete) against snapshots in a session
 * store the shell watches. StoreWithSnapshots builds a finished session outside the store, moves
 * it in, and waits until the sessions collection reports its snapshots. Run mimics the action
 * system by executing an action only when Update enables it. Answers to confirmation questions
 * come from the static MessageBox fake, whose state carries between tests; that is why the class
 * belongs to the MessageBox collection.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.Components;
using JetBrains.Common.Util.Shell.Viewers;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.ProjectModel;
using JetBrains.Util;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.ProfilerIdeCore
{
  [Collection(nameof(MessageBox))]
  public class SnapshotListTests
  {
    /// <summary>
    /// Each snapshot is an index file sN.dtp plus one data part sN.dtp.0000. The session is built
    /// and finished in a temp folder and only then moved into the store, so the store sees a
    /// complete session. The result is ordered by file name, so element i is si as long as count is
    /// at most ten.
    /// </summary>
    internal static IArtefact[] StoreWithSnapshots(Shell shell, FileSystemPath store, int count)
    {
      var folder = Shell.NewFolder().Combine("dt_261201_100000");
      folder.CreateDirectory();
      var session = SessionData.CreateSession(shell.Threading, folder, null);
      for (var i = 0; i < count; i++)
      {
        File.WriteAllText(folder.Combine($"s{i}.dtp").FullPath, "index");
        File.WriteAllText(folder.Combine($"s{i}.dtp.0000").FullPath, "data");
        session.AddSnapshot(folder.Combine($"s{i}.dtp"), "app.exe");
      }
      session.Finish();
      Directory.Move(folder.FullPath, store.Combine(folder.Name).FullPath);
      // Asserting the wait result makes a session that never appears fail here rather than in a
      // later assertion.
      Assert.True(Shell.WaitFor(() => shell.Get<SessionsCollection>().Sessions.Sum(s => s.Artifacts.Count) == count));
      return shell.Get<SessionsCollection>().Sessions.SelectMany(s => s.Artifacts).OrderBy(a => a.Path.Name).ToArray<IArtefact>();
    }

    /// <summary>
    /// Returns false without executing when Update disables the action, and true after executing
    /// otherwise. It does not report whether Execute did anything.
    /// </summary>
    private static bool Run(IExecutableAction action, IDataContext context)
    {
      var presentation = new ActionPresentation();
      if (!action.Update(context, presentation, () => false))
        return false;
      action.Execute(context, () => { });
      return true;
    }

    [Fact]
    public void SnapshotActionsOpenExportCopyAndDeleteAfterAYes()
    {
      var store = Shell.NewFolder();
      using var shell = Shell.WithStore(Shell.NewFolder(), store);
      var snapshot = StoreWithSnapshots(shell, store, 1).Single();
      var solution = shell.OpenSolution(new Solution(store.Combine("A.sln"), new IProject[0]));
      var context = new DataContext(solution).With(DotTraceIdeDataConstants.Artefacts, new[] {snapshot});
      var exportFolder = Shell.NewFolder();
      shell.Get<FileSaveDialog>().Folder = exportFolder;

      Assert.True(Run(new OpenInViewer(), context));
      Assert.Equal(snapshot.Path, shell.Get<OpenSnapshotUtil>().Opened.Single().First);
      Assert.True(Run(new ExportSnapshot(), context));
      // The archive name comes from CreateExportFileName, and the archive must hold the index and
      // its data part.
      using (var archive = ZipFile.OpenRead(exportFolder.Combine(snapshot.CreateExportFileName()).FullPath))
        Assert.Equal(new[] {"s0.dtp", "s0.dtp.0000"}, archive.Entries.Select(e => e.Name).OrderBy(n => n));
      Assert.True(Run(new CopySnapshotPathToClipboardAction(), context));
      Assert.Equal(snapshot.Path.FullPath, shell.Get<Clipboard>().Text);

      // A No answer leaves the snapshot on disk even though the action ran. A Yes removes the
      // index, its data part, the session from the collection and the session folder.
      MessageBox.YesNoAnswer = _ => false;
      Assert.True(Run(new DeleteNodeAction(), context));
      Assert.True(snapshot.Path.ExistsFile);
      MessageBox.YesNoAnswer = _ => true;
      Assert.True(Run(new DeleteNodeAction(), context));
      Assert.False(snapshot.Path.ExistsFile);
      Assert.False(File.Exists(snapshot.Path.FullPath + ".0000"));
      Assert.True(Shell.WaitFor(() => shell.Get<SessionsCollection>().Sessions.Count == 0));
      Assert.False(snapshot.ParentSession.SessionFolder.ExistsDirectory);
    }

    [Fact]
    public void EachExportedSnapshotGetsItsOwnArchiveWhichALaterExportReplaces()
    {
      var store = Shell.NewFolder();
      using var shell = Shell.WithStore(Shell.NewFolder(), store);
      var snapshots = StoreWithSnapshots(shell, store, 2);
      // Both snapshots get the same creation time. Each must still get its own archive with only
      // its own two files, and the second export over the existing archives must succeed.
      foreach (var snapshot in snapshots)
        File.SetCreationTimeUtc(snapshot.Path.FullPath, new System.DateTime(2026, 1, 1));
      var solution = shell.OpenSolution(new Solution(store.Combine("A.sln"), new IProject[0]));
      var context = new DataContext(solution).With(DotTraceIdeDataConstants.Artefacts, snapshots);
      var exportFolder = Shell.NewFolder();
      shell.Get<FileSaveDialog>().Folder = exportFolder;

      Assert.True(Run(new ExportSnapshot(), context));
      Assert.True(Run(new ExportSnapshot(), context));
      foreach (var snapshot in snapshots)
        using (var archive = ZipFile.OpenRead(exportFolder.Combine(snapshot.CreateExportFileName()).FullPath))
          Assert.Equal(new[] {snapshot.Path.Name, snapshot.Path.Name + ".0000"}, archive.Entries.Select(e => e.Name).OrderBy(n => n));
    }

    [Fact]
    public void ActionsAreDisabledWithoutSnapshotsAndManySnapshotsAskFirst()
    {
      var store = Shell.NewFolder();
      using var shell = Shell.WithStore(Shell.NewFolder(), store);
      var snapshots = StoreWithSnapshots(shell, store, 6);
      var solution = shell.OpenSolution(new Solution(store.Combine("A.sln"), new IProject[0]));
      // With no selected artefacts every action is disabled, and OpenInViewer also hides itself.
      var empty = new DataContext(solution);
      var presentation = new ActionPresentation();
      Assert.False(new OpenInViewer().Update(empty, presentation, () => false));
      Assert.False(presentation.Visible);
      Assert.False(Run(new ExportSnapshot(), empty));
      Assert.False(Run(new DeleteNodeAction(), empty));
      Assert.False(Run(new CopySnapshotPathToClipboardAction(), empty));

      var all = new DataContext(solution).With(DotTraceIdeDataConstants.Artefacts, snapshots);
      // With six snapshots copy-path disables itself; executing it anyway passes control to the
      // next handler through the delegate.
      Assert.False(Run(new CopySnapshotPathToClipboardAction(), all));
      var nextCopied = false;
      new CopySnapshotPathToClipboardAction().Execute(all, () => nextCopied = true);
      Assert.True(nextCopied);
      var exportFolder = Shell.NewFolder();
      shell.Get<FileSaveDialog>().Folder = exportFolder;
      // Six snapshots trigger a question before export. Answering No writes nothing, yet Run
      // reports true because Update allowed the action.
      MessageBox.YesNoAnswer = _ => false;
      Assert.True(Run(new ExportSnapshot(), all));
      Assert.Empty(Directory.GetFiles(exportFolder.FullPath));
      Assert.True(Run(new DeleteNodeAction(), all));
      Assert.All(snapshots, s => Assert.True(s.Path.ExistsFile));
      Assert.Contains(MessageBox.Shown, m => m.Contains("export 6 snapshots"));

      // After Yes all six are deleted, and the last question shown is the delete confirmation.
      MessageBox.YesNoAnswer = _ => true;
      Assert.True(Run(new DeleteNodeAction(), all));
      Assert.All(snapshots, s => Assert.False(s.Path.ExistsFile));
      Assert.Equal("Delete the selected snapshots?", MessageBox.Shown.Last());
    }
  }
}

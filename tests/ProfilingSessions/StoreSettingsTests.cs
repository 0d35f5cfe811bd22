/*
 * Checks where SessionStorage puts things. The snapshot store starts at the product folder, and
 * each store folder set is remembered in settings with the current one first. Session folders are
 * named from the local time, with a number added when the name is taken.
 * SessionsUtil.MoveSnapshotToStore moves a snapshot together with its numbered part file.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;
using Xunit;

namespace Tests.ProfilingSessions
{
  public class StoreSettingsTests
  {
    [Fact]
    public void StoreFoldersGoToSettingsAndSessionFoldersAndSnapshotsGoToTheStore()
    {
      var root = Shell.NewFolder();
      var first = root.Combine("first");
      var second = root.Combine("second");
      first.CreateDirectory();
      second.CreateDirectory();
      using (var shell = new Shell(root))
      {
        // With no setting yet, the store is the workspace product folder.
        Assert.Equal(shell.Get<WorkspaceDir>().ProductDir, shell.Get<SessionStorage>().SnapshotStorageFolder.Value);
        shell.Get<SessionStorage>().SnapshotStorageFolder.Value = first;
        shell.Get<SessionStorage>().SnapshotStorageFolder.Value = second;
        // A second shell on the same settings shows that the setting persists: the last folder set
        // is current, and the store list runs from newest to oldest.
        using var restarted = new Shell(root, shell.Settings);
        Assert.Equal(second, restarted.Get<ISessionsSettingsProvider>().CurrentSnapshotsStore.Value);
        Assert.Equal(new[] {second, first}, restarted.Get<SessionStorage>().GetAllStorePaths());

        var before = DateTime.Now;
        var folder = restarted.Get<SessionStorage>().CreateSessionFolder(new RecordingErrorsHandler());
        Assert.True(folder.ExistsDirectory);
        Assert.Equal(second, folder.Parent);
        // The name is dt_ plus the time as yyMMdd_HHmmss. The second may tick during the call, so
        // the times both before and after are accepted.
        Assert.Contains(folder.Name, new[] {before, DateTime.Now}.Select(t => "dt_" + t.ToString("yyMMdd_HHmmss")));
        Assert.True(DirectoryUtil.HasWritePermissionOnDir(folder.FullPath));

        var snapshot = root.Combine("run.dtp");
        File.WriteAllText(snapshot.FullPath, "index");
        // The part file named after the snapshot with a .0000 suffix must move along and be gone
        // from its old place.
        File.WriteAllText(snapshot.FullPath + ".0000", "data");
        var moved = SessionsUtil.MoveSnapshotToStore(snapshot, folder, out var succeed);
        Assert.True(succeed);
        Assert.Equal(folder, moved.Parent);
        Assert.Equal("data", File.ReadAllText(moved.FullPath + ".0000"));
        Assert.False(File.Exists(snapshot.FullPath + ".0000"));
      }
    }

    [Fact]
    public void ASessionFolderNameThatIsTakenGetsANumber()
    {
      var store = Shell.NewFolder();
      var now = DateTime.Now;
      // Both the current second and the next are taken, so whichever second the call lands in, its
      // name exists and gets the suffix (1).
      var taken = new[] {now, now.AddSeconds(1)}.Select(t => "dt_" + t.ToString("yyMMdd_HHmmss")).ToArray();
      foreach (var name in taken)
        store.Combine(name).CreateDirectory();
      var folder = SessionsUtil.CreateSessionDirectory(store);
      Assert.Contains(folder.Name, taken.Select(name => name + " (1)"));
    }

    [Fact]
    public void ASnapshotMovedWithinItsFolderTakesItsPartsAlong()
    {
      var folder = Shell.NewFolder();
      var snapshot = folder.Combine("saved.dtp");
      File.WriteAllText(snapshot.FullPath, "index");
      File.WriteAllText(snapshot.FullPath + ".0000", "data");
      // Moving into the folder it already sits in still succeeds and leaves just the snapshot and
      // its part there.
      var moved = SessionsUtil.MoveSnapshotToStore(snapshot, folder, out var succeed);
      Assert.True(succeed);
      Assert.Equal("data", File.ReadAllText(moved.FullPath + ".0000"));
      Assert.Equal(new[] {moved.FullPath, moved.FullPath + ".0000"}, Directory.GetFiles(folder.FullPath).OrderBy(f => f));
    }

    [Fact]
    public void AFailedMoveKeepsTheSnapshotWhereItIs()
    {
      var missing = Shell.NewFolder().Combine("gone.dtp");
      // A missing snapshot makes the move report failure and return the original path.
      var result = SessionsUtil.MoveSnapshotToStore(missing, Shell.NewFolder(), out var succeed);
      Assert.False(succeed);
      Assert.Equal(missing, result);
    }
  }
}

/*
 * Checks that LogKeeper keeps messages added from several threads with each thread's messages in
 * the order sent, and streams them to a log file after the text already in it.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;
using Xunit;

namespace Tests.ProfilingSessions
{
  public class LogKeeperTests
  {
    [Fact]
    public void MessagesFromSeveralThreadsAreKeptInOrderDecodedAndAppendedToTheLog()
    {
      using var shell = new Shell(Shell.NewFolder());
      var log = Shell.NewFolder().Combine("profiler.log");
      File.WriteAllText(log.FullPath, "earlier\n");
      var keeper = new LogKeeper();
      keeper.StreamMessagesToFile(shell.Lifetime, shell.Get<IThreading>(), log);

      // Four threads add 50 messages each, 200 in all; the coded message added after them makes
      // 201.
      Parallel.For(0, 4, thread =>
      {
        for (var i = 0; i < 50; i++)
          keeper.AddMessage(new MessageInfo(0, thread + ":" + i));
      });
      // This message has a nonzero code; the kept and written text is a readable message, checked
      // by its prefix, instead of the raw name passed in.
      keeper.AddMessage(new MessageInfo(unchecked((int) 0xA1CE0001), "E_TIMELINE"));
      // The file is written on the shell's threads, so the test waits for them to go idle.
      shell.Threading.WaitUntilIdle();

      var messages = keeper.Messages.Select(m => m.Message).ToList();
      var lines = File.ReadAllLines(log.FullPath);
      Assert.Equal(201, messages.Count);
      for (var thread = 0; thread < 4; thread++)
      {
        var sent = Enumerable.Range(0, 50).Select(i => thread + ":" + i);
        Assert.Equal(sent, messages.Where(m => m.StartsWith(thread + ":")));
        Assert.Equal(sent, lines.Where(m => m.StartsWith(thread + ":")));
      }
      Assert.StartsWith("Unable to profile the application: .NET Framework v1.x/v2.0/v3.x", messages.Last());
      // The earlier content is still the first line, so streaming appends rather than overwrites.
      Assert.Equal("earlier", lines[0]);
      Assert.Equal(messages.Last(), lines.Last());
    }
  }
}

/*
 * Keeps profiler messages in a locked list and notifies listeners of each new one.
 * LogKeeperToFileWriter can append every later message to a file for the length of a lifetime.
 */
using System;
using System.Collections.Generic;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class LogKeeper : ILogKeeper
  {
    public event Action<MessageInfo> MessageAdded = info => { };

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads keep
    /// adding messages.
    /// </summary>
    public IEnumerable<MessageInfo> Messages
    {
      get
      {
        lock (myMessages)
        {
          return myMessages.ToArray();
        }
      }
    }

    public bool HasMessages
    {
      get
      {
        lock (myMessages)
        {
          return !myMessages.IsEmpty();
        }
      }
    }
    private const string TimelineUnsupportedMessage = "Unable to profile the application: .NET Framework v1.x/v2.0/v3.x is not supported by the timeline profiling mode. Please use another mode (e.g., sampling) to profile the application.";

    /// <summary>
    /// The message is rewritten and stored inside the lock, but MessageAdded is raised outside it,
    /// so handlers never hold the list lock. The log line records the text as it was before
    /// rewriting.
    /// </summary>
    public void AddMessage(MessageInfo message)
    {
      ourLogger.Info("Add new message [" + message.Message + "]");
      lock (myMessages)
      {
        DecodeMessage(message);
        myMessages.Add(message);
      }

      MessageAdded(message);
    }

    private static void DecodeMessage(MessageInfo message)
    {
      // Only this specific HResult has its text replaced by the fixed message; all other messages
      // keep their own text.
      if (message.HResult == unchecked((int) 0xA1CE0001))
        message.Message = TimelineUnsupportedMessage;
    }

    private readonly List<MessageInfo> myMessages = new List<MessageInfo>();
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(LogKeeper));
  }

  public static class LogKeeperToFileWriter
  {
    /// <summary>
    /// Opens path for appending and closes it when lifetime ends. While the lifetime lasts, each
    /// new message is queued through threading, written as one line and flushed at once. Messages
    /// added before the call are not written.
    /// </summary>
    public static void StreamMessagesToFile(this ILogKeeper logKeeper, Lifetimes.Lifetime lifetime, 
      Application.Threading.IThreading threading, FileSystemPath path)
    {
      var file = Logger.GetLogger(typeof(LogKeeperToFileWriter)).CatchSilent(() =>
      {
        var streamWriter = new System.IO.StreamWriter(FileSystemPathOpenEx.OpenFileForAppend(path));
        lifetime.AddAction(streamWriter.Close);
        return streamWriter;
      });

      // If opening the file threw, CatchSilent yields null and nothing is attached.
      if (file == null) 
        return;

      void MessageAddedFromThread(MessageInfo info)
      {
        threading.ExecuteOrQueue("LogKeeperToFileWriter", () =>
        {
          file.WriteLine(info.Message);
          file.Flush();
        });
      }

      void Attach()
      {
        logKeeper.MessageAdded += MessageAddedFromThread;
      }

      void Detach() =>
        logKeeper.MessageAdded -= MessageAddedFromThread;

      // Attach runs now and Detach runs at lifetime end, so the handler is removed from
      // MessageAdded on the same lifetime that closes the writer.
      lifetime.AddBracket(Attach, Detach);
      
    }
  }
}

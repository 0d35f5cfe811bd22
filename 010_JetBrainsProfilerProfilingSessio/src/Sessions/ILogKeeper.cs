/*
 * Collects profiler messages, lets callers enumerate or check for them, and raises MessageAdded as
 * each arrives.
 */
using System;
using System.Collections.Generic;
using JetBrains.Profiler.Profile;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public interface ILogKeeper
  {
    event Action<MessageInfo> MessageAdded;
    IEnumerable<MessageInfo> Messages { get; }
    bool HasMessages { get; }

    void AddMessage(MessageInfo message);
  }
}

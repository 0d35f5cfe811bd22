/*
 * Deletes a session through the collection and, only if that succeeds, takes it out of the
 * Sessions list too. A failed delete leaves the list unchanged and returns false.
 */
namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class SessionCollectionEx
  {
    public static bool TryDeleteSessionAndUpdateSessionList(this ISessionCollection sessionCollection, SessionData session)
    {
      if (!sessionCollection.TryDeleteSession(session))
        return false;

      if (sessionCollection.Sessions.Contains(session))
      {
        sessionCollection.Sessions.Remove(session);
      }

      return true;
    }
  }
}

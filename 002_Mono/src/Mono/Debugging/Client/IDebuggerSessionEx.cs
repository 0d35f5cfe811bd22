/*
 * Runs a function with custom notifications switched on or off, and restores the session's
 * previous setting afterwards even if the function throws.
 */
using JetBrains.Annotations;

using System;

namespace Mono.Debugging.Client
{
  public static class IDebuggerSessionEx
  {
    public static T WithCustomNotificationsMode<T>(this IDebuggerSession session, bool enabledNotifications,
      [InstantHandle] Func<T> action)
    {
      var previous = session.IsCustomNotificationEnabled;
      session.SetEnableCustomNotification(enabledNotifications);

      try
      {
        return action.Invoke();
      }
      finally
      {
        session.SetEnableCustomNotification(previous);
      }
    }

  }
}

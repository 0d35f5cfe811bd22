using JetBrains.Annotations;

using System;

namespace Mono.Debugging.Client
{
  public static class IDebuggerSessionEx
  {
    /// <summary>
    /// Sets custom notifications for the duration of the action only.
    /// </summary>
    public static T WithCustomNotificationsMode<T>(this IDebuggerSession session, bool enabledNotifications,
      [InstantHandle] Func<T> action)
    {
      session.SetEnableCustomNotification(enabledNotifications);

      try
      {
        return action.Invoke();
      }
      finally
      {
        // Writes the opposite of the requested mode, not the mode held before the call, so the
        // prior state is not restored when it already matched.
        session.SetEnableCustomNotification(!enabledNotifications);
      }
    }

  }
}

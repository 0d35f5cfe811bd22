/*
 * Extension methods that wrap an ICorDebugValue in a strong-handle cookie. The cookie struct
 * stores the value obtained through a strong handle and sets Success when that value is non-null.
 * TryGetPinnedValue creates the cookie and schedules its disposal for when the given lifetime
 * terminates, returning the handle-backed value or null.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Lifetimes;
using JetBrains.Util.Logging;

namespace Mono.Debugging.Win32.Utils
{
  public static class ICorDebugValueUtil
  {
    [CanBeNull]
    public static T TryGetPinnedValue<T>([NotNull] this T value, Lifetime lifetime) where T : ICorDebugValue
    {
      return PinnedICorDebugValueCookie<T>.TryGetPinnedValue(value, lifetime);
    }

    public static PinnedICorDebugValueCookie<T> GetPinnedValueCookie<T>([NotNull] this T value)
      where T : ICorDebugValue
    {
      return PinnedICorDebugValueCookie<T>.Create(value);
    }
  }

  public partial struct PinnedICorDebugValueCookie<T> : IDisposable where T : ICorDebugValue
  {
    private readonly T myValue;

    [CanBeNull] public T Value => myValue;
    /// <summary>
    /// Set only by the constructor, from whether a handle value was obtained.
    /// </summary>
    public bool Success { get; private set; }

    /// <summary>
    /// A failure to create the handle or to cast it to T is logged and leaves the value as default,
    /// so Success is false rather than an exception escaping.
    /// </summary>
    private PinnedICorDebugValueCookie([NotNull] T value)
    {
      try
      {
        myValue = value.GetStrongHandleValue().QI<T>();
      }
      catch (Exception ex)
      {
        myValue = default(T);
        Logger.LogException("Failed to create handle", ex);
      }

      Success = myValue != null;
    }

    internal static PinnedICorDebugValueCookie<T> Create([NotNull] T value)
    {
      return new PinnedICorDebugValueCookie<T>(value);
    }

    [CanBeNull]
    internal static T TryGetPinnedValue([NotNull] T value, Lifetime lifetime)
    {
      // The opening callback runs now; Dispose is bound to the lifetime's termination, so the
      // returned value is valid only while the lifetime lives.
      return lifetime.Bracket(() => Create(value), pinnedValue =>
      {
        pinnedValue.Dispose();
      }).Value;
    }
  }
}

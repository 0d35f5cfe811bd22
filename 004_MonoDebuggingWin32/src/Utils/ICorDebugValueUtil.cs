using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using JetBrains.Util.Logging;

namespace Mono.Debugging.Win32.Utils
{
  /// <summary>
  /// Helpers that swap a debugger value for one backed by a strong handle, so it stays valid across
  /// continues.
  /// </summary>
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

    /// <summary>
    /// Whether the value, or the object a reference or a box holds, is of an enum type.
    /// </summary>
    public static bool IsEnum([NotNull] this ICorDebugValue value, [NotNull] CorEvaluationContext context)
    {
      var unwrapped = value.Unwrap();
      return unwrapped.Type() == CorElementType.ELEMENT_TYPE_VALUETYPE && CorMetadataUtil.GetMetadataType(unwrapped.GetExactType(), context.Session).IsEnum();
    }

    /// <summary>
    /// The enum's value as its underlying type: its one instance field.
    /// </summary>
    [NotNull]
    public static ICorDebugValue GetEnumUnderlyingValue([NotNull] this ICorDebugValue value, [NotNull] CorEvaluationContext context)
    {
      var objectValue = value.Unwrap().QIStrong<ICorDebugObjectValue>();
      HResultsEx.AssertSucceeded(objectValue.GetClass(out var corClass), "ICorDebugObjectValue.GetClass");
      var enumType = (IMetadataClassType) CorMetadataUtil.GetMetadataType(corClass, context.Session);
      var field = enumType.Type.GetFields().First(candidate => !candidate.IsStatic);
      HResultsEx.AssertSucceeded(objectValue.GetFieldValue(corClass, field.Token.Value, out var fieldValue), $"ICorDebugObjectValue.GetFieldValue({field.Name})");
      return fieldValue;
    }
  }

  public partial struct PinnedICorDebugValueCookie<T> : IDisposable where T : ICorDebugValue
  {
    private readonly T myValue;

    [CanBeNull] public T Value => myValue;
    public bool Success { get; private set; }

    /// <summary>
    /// Failure to create the handle is logged and leaves Value default; Success reports whether a
    /// pinned value exists.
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
      // The cookie is disposed when the lifetime terminates, so the returned value is valid only
      // while the lifetime is alive.
      return lifetime.Bracket(() => Create(value), pinnedValue =>
      {
        pinnedValue.Dispose();
      }).Value;
    }
  }
}

/*
 * Reads a debuggee exception object through value references: its type, Message, StackTrace,
 * ToString output and inner exceptions. Each inner exception is wrapped again as ExceptionInfo
 * with the same fetch options. Every member goes through the object role, which throws if the
 * reference is not an object. String reads fall back to an empty string when a member is missing
 * or does not read as a string.
 */
using JetBrains.Annotations;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;
using MetadataLite.API.Selectors;

using System;
using System.Collections.Generic;

namespace Mono.Debugging.Client
{
  public class ExceptionInfo
  {
    private readonly IValueReference myException;
    private readonly IValueFetchOptions myOptions;

    public ExceptionInfo([NotNull] IValueReference exception, [NotNull] IValueFetchOptions options)
    {
      myException = exception;
      myOptions = options;
    }

    /// <summary>
    /// Evaluated afresh on every access rather than cached, so each member read repeats the object
    /// check against the debuggee.
    /// </summary>
    [NotNull]
    private IObjectValueRole ObjectRole => myException.AsObjectSafe(myOptions) ?? throw new InvalidOperationException("Reference value is not object");
    public MetadataLite.API.IMetadataTypeLite Type => ObjectRole.Type;
    public string Message => ObjectRole.GetInstancePropertyReference("Message")?.AsStringSafe(myOptions)?.GetString() ?? string.Empty;
    public string StackTrace => ObjectRole.GetInstancePropertyReference("StackTrace")?.AsStringSafe(myOptions)?.GetString() ?? string.Empty;

    [CanBeNull]
    public ExceptionInfo InnerException
    {
      get
      {
        // Unlike Message, a missing InnerException property is an error. A property that exists
        // but holds null yields null.
        var innerExReference = ObjectRole.GetInstancePropertyReference("InnerException");
        if (innerExReference == null)
          throw new InvalidOperationException("Exception must have property InnerException");
        return innerExReference.IsNull(myOptions) ? null : new ExceptionInfo(innerExReference, myOptions);
      }
    }

    public List<ExceptionInfo> InnerExceptions
    {
      get
      {
        // If the InnerExceptions property is missing or not an object, the enumerator stays null.
        // The loop then never runs and an empty list comes back.
        var innerExceptions = ObjectRole.GetInstancePropertyReference("InnerExceptions", shouldBeIterable: false);
        var result = new List<ExceptionInfo>();
        // The collection is walked with its enumerator, whose calls take no arguments.
        var enumerator = innerExceptions?.AsObjectSafe(myOptions)?.GetInstanceMethodInvocationReference(MethodSelectors.ByName("GetEnumerator"));
        // The loop continues only while MoveNext evaluates to a primitive true. Any other outcome,
        // including a null evaluation result, ends it.
        while (enumerator?.AsObjectSafe(myOptions)?.GetInstanceMethodInvocationReference(MethodSelectors.ByName("MoveNext"))?.GetPrimaryRole(myOptions) is IPrimitiveValueRole {} moved && (bool) moved.GetPrimitive())
        {
          // Each item is read while the enumerator stands on it.
          var current = enumerator.AsObjectSafe(myOptions).GetInstancePropertyReference("Current");
          // Items that do not read as object values are skipped rather than wrapped.
          if (current?.AsObjectSafe(myOptions) != null)
            result.Add(new ExceptionInfo(current, myOptions));
        }
        return result;
      }
    }

    public string RenderToString()
    {
      // Invokes ToString in the debuggee. An empty string comes back when the call is unavailable
      // or yields no string.
      var toStringReference = ObjectRole.GetInstanceMethodInvocationReference(MethodSelectors.ToString);
      return toStringReference?.AsStringSafe(myOptions)?.GetString() ?? string.Empty;
    }
  }
}

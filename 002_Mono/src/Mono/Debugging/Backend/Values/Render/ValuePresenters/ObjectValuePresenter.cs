/*
 * Presents an object by the result of its own ToString override, run in the debuggee, or else by
 * its type name formatted as C#. The override is tried only when the options allow both target
 * invocation and string conversion of objects. If the call fails with an evaluator error or
 * returns something that is not a string, the type name is shown instead. Both forms may be
 * wrapped in braces, depending on the options.
 */
using System;
using System.Linq;
using System.Threading;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Utils;
using JetBrains.Util;
using MetadataLite.API;
using MetadataLite.API.Formatting;

namespace Mono.Debugging.Backend.Values.Render.ValuePresenters
{
  [DebuggerSessionComponent]
  public class ObjectValuePresenter<TValue>: ValuePresenterBase<TValue, IObjectValueRole<TValue>> where TValue: class
  {
    [Injected]
    public ILogger Logger { get; protected internal set; }

    public override IValuePresentation PresentValue(IObjectValueRole<TValue> valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token)
    {
      if (options.AllowTargetInvoke && options.AllowStringConversionForObjects)
      {
        var toStringMethod = instanceType.GetMethodsThroughHierarchy().FirstOrDefault(method => method.Name == "ToString" && !method.IsStatic && method.Parameters.Length == 0);

        // A ToString owned by object or by the value-type base is skipped, so only a type's own
        // override is ever invoked.
        if (toStringMethod != null && !toStringMethod.OwnerType.IsObject() && !toStringMethod.OwnerType.IsValueTypeClass())
        {
          try
          {
            var toStringResult = valueRole.GetInstanceMethodInvocationReference(toStringMethod, Array.Empty<IValueReference<TValue>>()).GetPrimaryRole(options);
            if (toStringResult is IStringValueRole stringValue)
            {
              var (stringValueToPresent, isTruncated) = stringValue.GetStringValue(options);
              // The string may be shortened to the ellipsized length, and then the presentation is
              // flagged EllipsizedValue.
              return SimplePresentation.CreateSuccess(PresentationPartUtil.WrapWithBraces(ValuePresentationPart.Default(stringValueToPresent.EscapeStringIfNeeded(options)), options.WrapObjectPresentationWithBraces), ValueFlags.None | ValueFlags.IsDefaultTypePresentation | (isTruncated ? ValueFlags.EllipsizedValue : ValueFlags.None), instanceType,  stringValueToPresent);
            }
          }
          catch (EvaluatorException e)
          {
            // Only EvaluatorException is caught. It is logged at trace level and the type name is
            // shown; any other exception propagates.
            if (Logger.IsTraceEnabled())
            {
              Logger.Trace($"Failed to call ToString() on {valueRole}", e.Message);
            }
          }
        }
      }

      var stringToPresent = instanceType.FormatCSharp(options);
      return SimplePresentation.CreateSuccess(PresentationPartUtil.WrapWithBraces(ValuePresentationPart.Default(stringToPresent), options.WrapObjectPresentationWithBraces), ValueFlags.None | ValueFlags.IsDefaultTypePresentation, instanceType);
    }
  }
}

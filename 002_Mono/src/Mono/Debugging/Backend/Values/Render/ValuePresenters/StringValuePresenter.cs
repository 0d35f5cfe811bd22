/*
 * Presents strings as escaped string text, cut to the ellipsized length when the options ask for
 * it. The result is flagged editable, and flagged truncated when cut; its raw value is the
 * unescaped, possibly shortened text.
 */
using System.Threading;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Utils;
using JetBrains.Util;
using MetadataLite.API;

namespace Mono.Debugging.Backend.Values.Render.ValuePresenters
{
  [DebuggerSessionComponent]
  public class StringValuePresenter<TValue>: ValuePresenterBase<TValue, IStringValueRole> where TValue: class
  {
    public override IValuePresentation PresentValue(IStringValueRole valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token)
    {
      // Escaping happens after the cut, so the escaped text can be longer than the limit.
      var (value, isTruncated) = valueRole.GetStringValue(options);
      return SimplePresentation.CreateSuccess(ValuePresentationPart.String(value.EscapeStringIfNeeded(options)), ValueFlags.IsPrimitive | ValueFlags.CanEdit | (isTruncated ? ValueFlags.EllipsizedValue : ValueFlags.None) | ValueFlags.IsDefaultTypePresentation, instanceType, value);
    }
  }
}

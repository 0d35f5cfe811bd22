/*
 * Presents primitive values as text from PresentationUtil.PrimitiveToString: booleans as keywords
 * and all other primitives as numerical parts. The result is flagged primitive and childless and
 * carries the raw primitive.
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
  public class PrimitivePresenter<TValue>: ValuePresenterBase<TValue, IPrimitiveValueRole> where TValue: class
  {
    public override IValuePresentation PresentValue(IPrimitiveValueRole valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token)
    {
      var primitive = valueRole.GetPrimitive();
      // Throws InvalidOperationException for a primitive type PrimitiveToString does not handle.
      var text = PresentationUtil.PrimitiveToString(primitive, options);
      ValuePresentationPart valuePart = instanceType.IsBoolean() ? ValuePresentationPart.Keyword(text) : ValuePresentationPart.Numerical(text);
      return SimplePresentation.CreateSuccess(valuePart, ValueFlags.IsPrimitive | ValueFlags.NoChildren, instanceType, primitive);
    }
  }
}

/*
 * Renders a null reference as the keyword null, flagged as null and as having no children.
 * Applicability comes from the base class, which accepts any role of type NullReferenceRole.
 */
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using MetadataLite.API;

namespace Mono.Debugging.Backend.Values.Render.ValuePresenters
{
  [DebuggerSessionComponent]
  public class NullReferencePresenter<TValue>: ValuePresenterBase<TValue, NullReferenceRole<TValue>> where TValue: class
  {
    public override IValuePresentation PresentValue(NullReferenceRole<TValue> valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, System.Threading.CancellationToken token)
    {
      return SimplePresentation.CreateSuccess(ValuePresentationPart.Keyword("null"), ValueFlags.IsNull | ValueFlags.NoChildren, instanceType);
    }
  }
}

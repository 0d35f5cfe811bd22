/*
 * Presents every value with a void role as the keyword void, flagged IsVoid. Unlike the null
 * presenters, it does not add NoChildren.
 */
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using JetBrains.Util;
using MetadataLite.API;

namespace Mono.Debugging.Backend.Values.Render.ValuePresenters
{
  [DebuggerSessionComponent]
  public class VoidPresenter<TValue>: ValuePresenterBase<TValue, VoidValueRole> where TValue: class
  {
    public override IValuePresentation PresentValue(VoidValueRole valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, System.Threading.CancellationToken token)
    {
      return SimplePresentation.CreateSuccess(ValuePresentationPart.Keyword("void"), ValueFlags.IsVoid, instanceType);
    }
  }
}

/*
 * Shows a non-managed pointer-like value as its address in lowercase hex with at least eight
 * digits, e.g. address 496 reads "0x000001f0". Managed pointers are rejected in IsApplicable, and
 * the raw address is kept with the presentation.
 */
using System.Threading;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using JetBrains.Util;
using MetadataLite.API;

namespace Mono.Debugging.Backend.Values.Render.ValuePresenters
{
  [DebuggerSessionComponent]
  public class PointerValuePresenter<TValue>: ValuePresenterBase<TValue, IPointerLikeValueRole<TValue>> where TValue: class
  {
    public override IValuePresentation PresentValue(IPointerLikeValueRole<TValue> valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token)
    {
      var addressValue = valueRole.Address;
      return SimplePresentation.CreateSuccess(ValuePresentationPart.Numerical($"0x{addressValue:x8}"), ValueFlags.IsPointer, instanceType, addressValue);
    }

    public override bool IsApplicable(IPointerLikeValueRole<TValue> role, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder)
    {
      return !role.IsManagedPointer;
    }
  }
}

/*
 * Presents a Nullable value by reading its flag field and then showing either null or the
 * presentation of the wrapped value field. Each unexpected shape is logged as an error and yields
 * null instead of a presentation: a missing flag field, a flag that is not a primitive or not a
 * bool, or a missing value field.
 */
using System.Linq;
using System.Threading;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using JetBrains.Util;
using MetadataLite.API;

namespace Mono.Debugging.Backend.Values.Render.ValuePresenters
{
  [DebuggerSessionComponent]
  public class NullablePresenter<TValue>: ValuePresenterBase<TValue, IObjectValueRole<TValue>> where TValue: class
  {
    [Injected]
    protected ILogger Logger { get; set; }

    public override IValuePresentation PresentValue(IObjectValueRole<TValue> valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token)
    {
      // The first instance field named either "hasValue" or "has_value" is used.
      var hasValueField = valueRole.GetInstanceFieldReferences(field => field.Name == "hasValue" || field.Name == "has_value").FirstOrDefault();
      if (hasValueField == null)
      {
        Logger.Error("No 'hasValue' field found on Nullable object");
        return null;
      }

      var hasValueValue = hasValueField.ToValue(ValueServices);
      if (hasValueValue.GetPrimaryRole(options) is IPrimitiveValueRole primitiveValue)
      {
        var primitive = primitiveValue.GetPrimitive();
        if (primitive is bool boolPrimitive)
        {
          if (!boolPrimitive)
          {
            // An empty nullable gets the same output and flags as NullReferencePresenter, so it
            // reads like a plain null.
            return SimplePresentation.CreateSuccess(ValuePresentationPart.Keyword("null"), ValueFlags.IsNull | ValueFlags.NoChildren, instanceType);
          }

          var valueField = valueRole.GetInstanceFieldReferences(field => field.Name == "value").FirstOrDefault();
          if (valueField == null)
          {
            Logger.Error("No 'value' field found on Nullable object");
            return null;
          }

          var value = valueField.ToValue(ValueServices);
          // The wrapped value goes through its own presenters with the same options and token, so
          // an int? holding 5 shows just as the int 5 would.
          return value.GetValuePresentation(options, token);
        }

        Logger.Error($"Nullable.hasValue returned {primitive} instead of bool value");
        return null;
      }

      Logger.Error($"'hasValue' field of Nullable value is not a primitive");
      return null;
    }

    public override int Priority => 10;

    public override bool IsApplicable(IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder)
    {
      return instanceType.IsNullable();
    }
  }
}

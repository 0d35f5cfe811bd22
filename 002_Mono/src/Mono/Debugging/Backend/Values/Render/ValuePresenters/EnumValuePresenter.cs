using System;
using System.Collections.Generic;
using System.Threading;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Utils;
using JetBrains.Util;
using MetadataLite.API;

namespace Mono.Debugging.Backend.Values.Render.ValuePresenters
{
  /// <summary>
  /// Shows an enum as its exact member name, or for a [Flags] type as the set members joined by " |
  /// ", or otherwise as the bare number.
  /// </summary>
  [DebuggerSessionComponent]
  public class EnumValuePresenter<TValue>: ValuePresenterBase<TValue, IObjectValueRole<TValue>> where TValue: class
  {
    public override IValuePresentation PresentValue(IObjectValueRole<TValue> valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token)
    {
      var enumElements = instanceType.GetEnumElements();
      var enumValue = valueRole.GetEnumValue(options);
      // Widened to long so members of any underlying type compare alike; a ulong keeps its bits.
      var longEnumValue = enumValue is ulong unsignedValue ? unchecked((long) unsignedValue) : Convert.ToInt64(enumValue);
      var remainder = longEnumValue;

      // Checked by full attribute name, so only the standard FlagsAttribute counts.
      var hasFlags = instanceType.HasCustomAttribute("System.FlagsAttribute");
      var matchingEnumNames = new List<string>();

      foreach (var (enumMemberName, enumMemberValue) in enumElements)
      {
        var longElementValue = enumMemberValue is ulong unsignedElement ? unchecked((long) unsignedElement) : Convert.ToInt64(enumMemberValue);

        // An exact match wins even on a flags type, so a member that is itself a combination shows
        // as that single name.
        if (longEnumValue == longElementValue)
        {
          return SimplePresentation.CreateSuccess(ValuePresentationPart.Default(enumMemberName), ValueFlags.IsEnum, instanceType, enumValue);
        }

        if (!hasFlags)
        {
          continue;
        }

        // Zero members are skipped, otherwise a None member would match every value.
        // The bits of a matched member are cleared, so what stays was set in the value but belongs
        // to no matched member.
        if (longElementValue != 0 && (longElementValue & longEnumValue) == longElementValue)
        {
          matchingEnumNames.Add(enumMemberName);
          remainder &= ~longElementValue;
        }
      }

      if (hasFlags)
      {
        if (remainder != 0 || matchingEnumNames.Count == 0)
        {
          // Unnamed leftover bits are shown as a number, e.g. 0x5 with only 0x1 defined gives "A |
          // 4", and a value of 0 with no zero member gives "0".
          matchingEnumNames.Add(PresentationUtil.PrimitiveToString(remainder, options));
        }

        return SimplePresentation.CreateSuccess(PresentationBuilder.New().Join(ValuePresentationPart.SpecialSymbol(" | "), StringPresentationKind.Default, matchingEnumNames.ToArray()), ValueFlags.IsEnum, instanceType, enumValue);
      }

      return SimplePresentation.CreateSuccess(ValuePresentationPart.Numerical(enumValue.ToString()), ValueFlags.IsEnum, instanceType, enumValue);
    }

    public override bool IsApplicable(IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder)
    {
      return instanceType.IsEnum;
    }

    public override int Priority => 10;
  }
}

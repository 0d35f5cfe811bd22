/*
 * Wraps System.Enum in the debuggee and builds callables for `Enum.ToObject` with a type object
 * and a long. The long comes either from a numeric value or from a member name looked up in the
 * enum's metadata.
 */
using System;
using System.Linq;
using Marshallable;
using MetadataLite.API;
using MetadataLite.API.Selectors;
using MetadataLite.Services;

namespace TypeSystem.KnownTypes.Predefined
{
  public class SystemEnumType<TValue> : KnownTypeBase<TValue>
    where TValue : class
  {
    public SystemEnumType(IDomainKnownTypes<TValue> domainTypes)
      : base("System.Enum", domainTypes)
    {
    }

    public ICallable<TValue> ToObject(IReifiedType<TValue> enumType, long value)
    {
      IValueFactory<TValue> valueFactory = DomainTypes.KnownTypes.ValueFactory;
      return Get(MethodSelectors.ByName("ToObject"), ValueMarshallers.TypeObjectValue(valueFactory, enumType), ValueMarshallers.Long(valueFactory, value));
    }

    public ICallable<TValue> ToObject(IReifiedType<TValue> enumType, string name)
    {
      IValueFactory<TValue> factory = DomainTypes.KnownTypes.ValueFactory;
      // `First` throws when no element has that exact, case-sensitive name. The element's constant
      // is widened to long, so a byte-backed member valued 2 is passed as 2L.
      var elementValue = enumType.MetadataType.GetEnumElements().First(x => x.Item1 == name).Item2;
      var longValue = Convert.ToInt64(elementValue);
      return Get(MethodSelectors.ByName("ToObject"), ValueMarshallers.TypeObjectValue(factory, enumType), ValueMarshallers.Long(factory, longValue));
    }
  }
}

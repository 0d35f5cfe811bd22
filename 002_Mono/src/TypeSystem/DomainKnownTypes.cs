using System;
using TypeSystem.KnownTypes.Predefined;

namespace TypeSystem
{
  /// <summary>
  /// The known types of one application domain of the debuggee, found by name through the back end.
  /// </summary>
  public class DomainKnownTypes<TValue> : IDomainKnownTypes<TValue> where TValue : class
  {
    private readonly Func<string, IReifiedType<TValue>> myResolve;

    public DomainKnownTypes(IKnownTypesServices<TValue> services, Func<string, IReifiedType<TValue>> resolve)
    {
      KnownTypes = services;
      myResolve = resolve;
      Type = new SystemTypeType<TValue>(this);
    }

    public IKnownTypesServices<TValue> KnownTypes { get; }
    public SystemTypeType<TValue> Type { get; }
    public IReifiedType<TValue> GetReifiedType(string assemblyQualifiedName) => myResolve(assemblyQualifiedName);
  }
}

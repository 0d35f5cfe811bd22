/*
 * Known-type handle for System.Type; its constructor is protected internal, unlike its siblings.
 */
namespace TypeSystem.KnownTypes.Predefined
{
  public class SystemTypeType<TValue> : KnownTypeBase<TValue> where TValue : class
  {
    protected internal SystemTypeType(IDomainKnownTypes<TValue> domainTypes)
      : base("System.Type", domainTypes)
    {
    }
  }
}

/*
 * Known-type handle for System.String, adding no members beyond the shared base.
 */
namespace TypeSystem.KnownTypes.Predefined
{
  public class SystemStringType<TValue> : KnownTypeBase<TValue>
    where TValue : class
  {
    public SystemStringType(IDomainKnownTypes<TValue> domainTypes)
      : base("System.String", domainTypes)
    {
    }
  }
}

/*
 * Known-type handle for System.Object, adding no members beyond the shared base.
 */
namespace TypeSystem.KnownTypes.Predefined
{
  public class SystemObjectType<TValue> : KnownTypeBase<TValue>
    where TValue : class
  {
    public SystemObjectType(IDomainKnownTypes<TValue> domainTypes)
      : base("System.Object", domainTypes)
    {
    }
  }
}

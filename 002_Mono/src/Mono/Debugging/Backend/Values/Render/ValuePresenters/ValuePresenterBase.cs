/*
 * Adapts typed presenters to the untyped IValuePresenter interface. The untyped IsApplicable
 * accepts a role only if it is a TRole, then narrows through two virtual overloads, so subclasses
 * can test the role itself or only the type and options. By default every role of type TRole
 * applies. The untyped PresentValue casts without a check, so it relies on IsApplicable having
 * accepted the role first.
 */
using System.Threading;
using JetBrains.Annotations;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;
using JetBrains.Util;
using MetadataLite.API;

namespace Mono.Debugging.Backend.Values.Render.ValuePresenters
{
  public abstract class ValuePresenterBase<TValue, TRole> : IValuePresenter<TValue>
    where TValue: class
    where TRole: IValueRole

  {
    /// <summary>
    /// A null return means no presentation is produced.
    /// </summary>
    [CanBeNull]
    public abstract IValuePresentation PresentValue(TRole valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token);

    [Injected]
    protected IValueServicesFacade<TValue> ValueServices { get; set; }

    /// <summary>
    /// Defaults to 0; the presenters here use 10 or 100.
    /// </summary>
    public virtual int Priority => 0;

    public bool IsApplicable(IValueRole role, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder)
    {
      return role is TRole typedRole && IsApplicable(typedRole, instanceType, options, dataHolder);
    }

    public virtual bool IsApplicable(TRole role, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder)
    {
      return IsApplicable(instanceType, options, dataHolder);
    }

    public virtual bool IsApplicable(IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder)
    {
      return true;
    }

    public IValuePresentation PresentValue(IValueRole valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token)
    {
      return PresentValue((TRole) valueRole, instanceType, options, dataHolder, token);
    }
  }
}

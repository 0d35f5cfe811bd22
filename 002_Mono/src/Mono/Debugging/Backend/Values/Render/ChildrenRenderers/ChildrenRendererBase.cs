/*
 * Narrows the untyped renderer contract to one role type. The public IsApplicable type-tests the
 * role and passes a match to the typed overload, which accepts everything unless a subclass
 * overrides it. The public GetChildren casts the role and forwards it to the typed abstract one.
 * The default Priority of 0 places a renderer after any higher one in the facade's sorted list.
 */
using System.Collections.Generic;
using System.Threading;
using JetBrains.Util;
using MetadataLite.API;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Backend.Values.Render.ChildrenRenderers
{
  /// <summary>
  /// Base for children renderers of one role type; a role of another type is never applicable.
  /// </summary>
  public abstract class ChildrenRendererBase<TValue, TRole> : IChildrenRenderer<TValue>
    where TValue : class
    where TRole : IValueRole
  {
    [Injected]
    public ILogger Logger { get; protected internal set; }

    [Injected]
    public IValueServicesFacade<TValue> ValueServices { get; protected internal set; }

    public virtual int Priority => 0;

    protected abstract IEnumerable<IValueEntity> GetChildren(TRole valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token);

    protected virtual bool IsApplicable(TRole role, IMetadataTypeLite type, IPresentationOptions options, IUserDataHolder dataHolder) => true;

    public bool IsApplicable(IValueRole role, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder) =>
      role is TRole typedRole && IsApplicable(typedRole, instanceType, options, dataHolder);

    /// <summary>
    /// Casts without testing, so a caller must have got true from IsApplicable first; a role of
    /// another type throws InvalidCastException here.
    /// </summary>
    public IEnumerable<IValueEntity> GetChildren(IValueRole role, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token) =>
      GetChildren((TRole) role, instanceType, options, dataHolder, token);
  }
}

/*
 * Creates child component containers for workspace and snapshot presentations on top of a
 * shell-based parent container. Both public methods delegate to CreateContainer and differ only in
 * the part attribute whose catalog is registered, so each container gets the components marked
 * with that attribute. CreateContainer composes the new container on the dispatcher. It chains the
 * container to the parent's container, so components not found in it are resolved from the parent,
 * and wraps the result as a ShellBasedContainer. The container lives on its own lifetime, which is
 * terminated on the dispatcher when the caller's lifetime ends.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Catalogs;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Extensibility;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation
{
  [ShellComponent]
  internal class ShellBasedPresentationContainerFactory : IPresentationContainerFactory
  {
    private readonly IThreading myThreading;
    private readonly IPartCatalogSet myPartsCatalogSet;

    public ShellBasedPresentationContainerFactory(IThreading threading, ShellPartCatalogSet partsCatalogSet)
    {
      myThreading = threading;
      myPartsCatalogSet = partsCatalogSet;
    }

    public ILightContainer CreateWorkspacePresentationContainer(
      Lifetime lifetime,
      ILightContainer parentContainer,
      IEnumerable<object> componentsToInject,
      IProgressIndicator progress)
    {
      return CreateContainer<WorkspacePresentationComponentAttribute>(lifetime, parentContainer, componentsToInject);
    }

    public ILightContainer CreateSnapshotPresentationContainer(
      Lifetime lifetime,
      ILightContainer parentContainer,
      IEnumerable<object> componentsToInject,
      IProgressIndicator progress)
    {
      return CreateContainer<SnapshotPresentationComponentAttribute>(lifetime, parentContainer, componentsToInject);
    }

    protected ILightContainer CreateContainer<TAttribute>(
      Lifetime lifetime,
      ILightContainer parentContainer,
      IEnumerable<object> componentsToInject)
      where TAttribute : JetBrains.Application.Parts.PartAttribute
    {
      var shellBasedParentContainer = parentContainer as ShellBasedContainer;
      // Chaining needs the wrapped ComponentContainer, so any other parent container type is
      // rejected.
      if (shellBasedParentContainer == null)
        throw new ApplicationException("Incorrect parent container type");

      // Rooted at Eternal rather than nested in the caller's lifetime. This lets termination be
      // redirected onto the dispatcher by the handler below, instead of running on whichever
      // thread ends the caller's lifetime.
      var lifetimeDefinition = Lifetime.Define(Lifetime.Eternal);
      lifetime.OnTermination(() => myThreading.Dispatcher.Invoke(
        "ComponentContainer.Dispose",
        lifetimeDefinition.Terminate));

      ComponentContainer container = null;
      myThreading.Dispatcher.Invoke("ComponentContainer.Compose", () =>
      {
        container = new ComponentContainer(
          lifetimeDefinition.Lifetime,
          $"ShellBasedPresentationContainersFactory{Guid.NewGuid().ToUpperCurlyString()}");
        container.RegisterCatalog<TAttribute>(myPartsCatalogSet);
        container.ChainTo(shellBasedParentContainer.ComponentContainer);
        // Registers the container's own lifetime so that components composed in it can take that
        // lifetime as a dependency.
        container.Register(lifetimeDefinition.Lifetime);

        // The injected objects are registered before Compose, so the catalog components can depend
        // on them.
        foreach (var comp in componentsToInject)
          container.Register(comp);

        container.Compose();
      });

      // Guards against the dispatcher call returning without the delegate having assigned the
      // container.
      if (container == null)
        throw new ApplicationException("Failed to compose component container");

      return new ShellBasedContainer(container);
    }
  }
}

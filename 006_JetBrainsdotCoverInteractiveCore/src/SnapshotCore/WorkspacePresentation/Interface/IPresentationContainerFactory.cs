/*
 * Builds containers for presentation at two levels, workspace and snapshot, with matching
 * signatures. Each call takes a lifetime, a parent container to build under, extra component
 * objects to inject into the new container, and a progress indicator to report on while building.
 */
using System.Collections.Generic;
using JetBrains.Application.Progress;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface
{
  public interface IPresentationContainerFactory
  {
    ILightContainer CreateWorkspacePresentationContainer(Lifetime lifetime, 
                                                         ILightContainer parentContainer,
                                                         IEnumerable<object> componentsToInject,
                                                         IProgressIndicator progress);

    ILightContainer CreateSnapshotPresentationContainer(Lifetime lifetime, 
                                                        ILightContainer parentContainer,
                                                        IEnumerable<object> componentsToInject,
                                                        IProgressIndicator progress);
  }
}

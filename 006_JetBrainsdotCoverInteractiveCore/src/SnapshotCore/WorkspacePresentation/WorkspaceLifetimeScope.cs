/*
 * Defines two component attributes. One marks classes for the workspace presentation container and
 * the other for the snapshot presentation container; the container factory registers the catalog
 * for each attribute.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Parts;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation
{
  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Class)]
  public class WorkspacePresentationComponentAttribute : ComponentAttribute
  {
  }

  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Class)]
  public class SnapshotPresentationComponentAttribute : ComponentAttribute
  {
  }
}

using JetBrains.Application.Parts;

// Dummy component used to find out that we need to update launch component container with continuous testing-specific components

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider
{
  /// <summary>
  /// Carries the marker attribute so at least one component has it; its presence tells the launch
  /// that continuous testing components must be added.
  /// </summary>
  [ContinuousTestingLaunchComponent]
  internal class ContinuousTestingMarkerComponent {}

  internal class ContinuousTestingLaunchComponentAttribute : PartAttribute {}
}

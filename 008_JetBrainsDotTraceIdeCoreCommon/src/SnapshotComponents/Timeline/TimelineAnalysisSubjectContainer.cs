/*
 * Supplies the analysis subject filter group for timeline snapshots. It reads the group once from
 * the filtration model descriptor's data during construction, and the get-only override returns
 * that same group from then on.
 */
using JetBrains.Common.Util;
using JetBrains.DotTrace.DataStructures.Filters;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.Filters;
using JetBrains.DotTrace.Features.Timeline.Filtration.ModelDescriptor;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents.Timeline
{
  [SnapshotComponent]
  public class TimelineAnalysisSubjectContainer : AnalysisSubjectContainer
  {
    public TimelineAnalysisSubjectContainer(IDataContainer<FiltrationModelDescriptor> descriptorContainer)
    {
      AnalysisSubjectGroup = descriptorContainer.Data.AnalysisSubjectGroup;
    }

    public override FilterRadioGroup AnalysisSubjectGroup { get; }
  }
}

// Stand-in for the IDE front end's model of the coverage tool (JetBrains.Rider.Model): tree nodes, covering tests, tooltips and the solution coverage browser; calls answer with the handler the back end set
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Core;
using JetBrains.Rd.Base;

namespace JetBrains.Rider.Model
{
  public class RdDotCoverCoverageNodeHighlightingRange
  {
    public RdDotCoverCoverageNodeHighlightingRange(int start, int end)
    {
      Start = start;
      End = end;
    }

    public int Start { get; }
    public int End { get; }
  }

  public class RdDotCoverCoverageNode
  {
    public RdDotCoverCoverageNode(int id, string name, IconModel icon, int coveragePercent, int totalStatements, int uncoveredStatements, int priority,
      List<RdDotCoverCoverageNodeHighlightingRange> highlightedRanges)
    {
      Id = id;
      Name = name;
      Icon = icon;
      CoveragePercent = coveragePercent;
      TotalStatements = totalStatements;
      UncoveredStatements = uncoveredStatements;
      Priority = priority;
      HighlightedRanges = highlightedRanges;
    }

    public int Id { get; }
    public string Name { get; }
    public IconModel Icon { get; }
    public int CoveragePercent { get; }
    public int TotalStatements { get; }
    public int UncoveredStatements { get; }
    public int Priority { get; }
    public List<RdDotCoverCoverageNodeHighlightingRange> HighlightedRanges { get; }
  }

  [Flags]
  public enum RdUnitTestStatus
  {
    Unknown = 0,
    Success = 1,
    Failed = 2
  }

  public static class RdUnitTestStatusEx
  {
    public static bool Has(this RdUnitTestStatus status, RdUnitTestStatus flag) => (status & flag) == flag;
  }

  public class RdDotCoverCoveringTest
  {
    public RdDotCoverCoveringTest(string id, string namespaceName, string presentation, string sessionId, string sessionName, RdUnitTestStatus status,
      bool outdated, string message, IconModel icon)
    {
      Id = id;
      Namespace = namespaceName;
      Presentation = presentation;
      SessionId = sessionId;
      SessionName = sessionName;
      Status = status;
      Outdated = outdated;
      Message = message;
      Icon = icon;
    }

    public string Id { get; }
    public string Namespace { get; }
    public string Presentation { get; }
    public string SessionId { get; }
    public string SessionName { get; }
    public RdUnitTestStatus Status { get; }
    public bool Outdated { get; }
    public string Message { get; }
    public IconModel Icon { get; }
  }

  public class RdDotCoverCoveringTestsRequest
  {
    public RdDotCoverCoveringTestsRequest(long highlighterId, int receivedTestsCount)
    {
      HighlighterId = highlighterId;
      ReceivedTestsCount = receivedTestsCount;
    }

    public long HighlighterId { get; }
    public int ReceivedTestsCount { get; }
  }

  public class RdDotCoverCoveringTestsRequestResult
  {
    public RdDotCoverCoveringTestsRequestResult(int failedTestsCount, int outdatedTestsCount, List<RdDotCoverCoveringTest> tests, bool hasMore)
    {
      FailedTestsCount = failedTestsCount;
      OutdatedTestsCount = outdatedTestsCount;
      Tests = tests;
      HasMore = hasMore;
    }

    public int FailedTestsCount { get; }
    public int OutdatedTestsCount { get; }
    public List<RdDotCoverCoveringTest> Tests { get; }
    public bool HasMore { get; }
  }

  public class RdDotCoverLineMarkerCoveringTestsProviderModel
  {
    public RdCall<RdDotCoverCoveringTestsRequest, RdDotCoverCoveringTestsRequestResult> GetCoveringTests { get; } =
      new RdCall<RdDotCoverCoveringTestsRequest, RdDotCoverCoveringTestsRequestResult>();
  }

  public abstract class TooltipModel
  {
  }

  public class HtmlStringTooltipModel : TooltipModel
  {
    public HtmlStringTooltipModel(string html, string header)
    {
      Html = html;
      Header = header;
    }

    public string Html { get; }
    public string Header { get; }
  }

  public class TooltipProviderModel
  {
    public RdCall<long, TooltipModel> GetTooltip { get; } = new RdCall<long, TooltipModel>();
  }

  public enum RdDotCoverCoverageTreeStatisticsType
  {
    Total,
    Session,
    SelectedTests
  }

  /// <summary>
  /// The front end's view of the solution's coverage: the workspace it shows, whether it is busy, which tests the counters are for.
  /// </summary>
  public class SolutionCoverageBrowser
  {
    public RdProperty<string> WorkspaceId { get; } = new RdProperty<string>();
    public RdProperty<bool> IsBusy { get; } = new RdProperty<bool>(false);
    public RdProperty<RdDotCoverCoverageTreeStatisticsType> StatisticsType { get; } = new RdProperty<RdDotCoverCoverageTreeStatisticsType>(RdDotCoverCoverageTreeStatisticsType.Total);
    public RdSignal<Unit> ActivationRequested { get; } = new RdSignal<Unit>();
    public RdCall<Unit, string> SaveData { get; } = new RdCall<Unit, string>();
  }

  public class DotCoverModel
  {
    public SolutionCoverageBrowser SolutionCoverageBrowser { get; } = new SolutionCoverageBrowser();
  }

  public static class DotCoverModelEx
  {
    public static DotCoverModel GetDotCoverModel(this RdSolution solution) => solution.DotCoverModel;
  }
}

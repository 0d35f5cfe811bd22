// Stand-in for the IDE front end's model of the profiler (JetBrains.Rider.Model): the requests it sends and the views it shows
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Core;
using JetBrains.DotTrace.Ide.Rider;
using JetBrains.Rd.Base;
using JetBrains.UI.Icons;

namespace JetBrains.Rider.Model
{
  public interface IRiderModelZone : IZone { }

  public enum Runtime
  {
    DotNetFramework,
    DotNetCore,
    Mono,
    Unity
  }

  public enum RunnableProjectKind
  {
    None,
    NetSdkExe,
    WindowsWebConsoleDOTNET
  }

  public class OsAndRuntime
  {
    public OsAndRuntime(Runtime runtime)
    {
      Runtime = runtime;
    }

    public Runtime Runtime { get; }

    public override string ToString() => Runtime.ToString();
  }

  public class ProjectProperties
  {
    public RunnableProjectKind RunnableProjectKind { get; set; }
    public string TargetFramework { get; set; } = "";
    public string Url { get; set; }
    public bool RunBrowser { get; set; }
  }

  public class EnvironmentVariable
  {
    public EnvironmentVariable(string key, string value)
    {
      Key = key;
      Value = value;
    }

    public string Key { get; }
    public string Value { get; }
  }

  public class DotTraceProfileRequest
  {
    public string Path { get; set; }
    public string WorkDir { get; set; }
    public string Arguments { get; set; }
    public bool UseExternalConsole { get; set; }
    public ProjectProperties ProjectProperties { get; set; }
    public List<EnvironmentVariable> EnvironmentVariables { get; set; } = new List<EnvironmentVariable>();

    public override string ToString() => $"profile {Path} {Arguments} in {WorkDir}";
  }

  public class DotTraceUnityProfileRequest
  {
    public string Version { get; set; }
    public int? Pid { get; set; }
    public string HeuristicPath { get; set; }
    public string Arguments { get; set; }
  }

  public class DotTraceAttachRequest
  {
    public DotTraceAttachRequest(int pid)
    {
      Pid = pid;
    }

    public int Pid { get; }
  }

  public class RdProfilingCore
  {
    public RdProfilingCore(string processName, string commandLine, int pid, string title, string version, string user)
    {
      ProcessName = processName;
      CommandLine = commandLine;
      Pid = pid;
      Title = title;
      Version = version;
      User = user;
    }

    public string ProcessName { get; }
    public string CommandLine { get; }
    public int Pid { get; }
    public string Title { get; }
    public string Version { get; }
    public string User { get; }
  }

  public class IconModel
  {
    public IconModel(string name)
    {
      Name = name;
    }

    public string Name { get; }
  }

  public class DotTraceSnapshotListItem
  {
    public DotTraceSnapshotListItem(string id, DateTime date, string path, IconModel icon, string application, string snapshotType, long size, string sizeString)
    {
      Id = id;
      Date = date;
      Path = path;
      Icon = icon;
      Application = application;
      SnapshotType = snapshotType;
      Size = size;
      SizeString = sizeString;
    }

    public string Id { get; }
    public DateTime Date { get; }
    public string Path { get; }
    public IconModel Icon { get; }
    public string Application { get; }
    public string SnapshotType { get; }
    public long Size { get; }
    public string SizeString { get; }
  }

  public class SnapshotsView
  {
    public SnapshotsView(string id, string contextMenuActionId)
    {
      Id = id;
      ContextMenuActionId = contextMenuActionId;
    }

    public string Id { get; }
    public string ContextMenuActionId { get; }
    public RdProperty<bool> FilterBySolution { get; } = new RdProperty<bool>();
    public List<DotTraceSnapshotListItem> Items { get; } = new List<DotTraceSnapshotListItem>();
    public RdProperty<SortKey[]> SortKeys { get; } = new RdProperty<SortKey[]>();
    public RdProperty<List<int>> ViewToModelMap { get; } = new RdProperty<List<int>>();
  }

  public class DotTraceHost
  {
    public RdProperty<OsAndRuntime> OsAndRuntime { get; } = new RdProperty<OsAndRuntime>();
    public RdProperty<bool> DisableProfiling { get; } = new RdProperty<bool>(false);
    public RdProperty<SnapshotsView> SnapshotsView { get; } = new RdProperty<SnapshotsView>();
    public RdSignal<DotTraceProfileRequest> ProfileRequest { get; } = new RdSignal<DotTraceProfileRequest>();
    public RdSignal<DotTraceUnityProfileRequest> UnityProfileRequest { get; } = new RdSignal<DotTraceUnityProfileRequest>();
    public RdSignal<DotTraceAttachRequest> AttachRequest { get; } = new RdSignal<DotTraceAttachRequest>();
    public RdCall<Unit, List<RdProfilingCore>> UpdateProcessesListRequest { get; } = new RdCall<Unit, List<RdProfilingCore>>();
  }

  public class RdSolution
  {
    public DotTraceHost DotTraceHost { get; } = new DotTraceHost();
    public DotCoverModel DotCoverModel { get; } = new DotCoverModel();
  }

  public static class DotTraceHostEx
  {
    public static DotTraceHost GetDotTraceHost(this RdSolution solution) => solution.DotTraceHost;
  }

  /// <summary>
  /// The front end's model of the open solution.
  /// </summary>
  [ShellComponent]
  public class SolutionModel
  {
    private readonly RdSolution myCurrentSolution = new RdSolution();

    public RdSolution GetCurrentSolution() => myCurrentSolution;
  }

  public class RdDataConstant
  {
  }

  /// <summary>
  /// The front end asks for the data of a control: the ids of the items selected in it, within its enclosing control.
  /// </summary>
  public class BeControlConstant : RdDataConstant
  {
    public BeControlConstant(string enclosingControlId, List<string> controlId)
    {
      EnclosingControlId = enclosingControlId;
      ControlId = controlId;
    }

    public string EnclosingControlId { get; }
    public List<string> ControlId { get; }

    public override string ToString() => EnclosingControlId + ": " + string.Join(",", ControlId);
  }

  public class ActionDescriptionModel
  {
    public ActionDescriptionModel(string actionId, string text, string shortcut, string icon)
    {
      ActionId = actionId;
      Text = text;
      Shortcut = shortcut;
      Icon = icon;
    }

    public string ActionId { get; }
    public string Text { get; }
    public string Shortcut { get; }
    public string Icon { get; }
  }
}

namespace JetBrains.Rider.Model.UIAutomation
{
  using JetBrains.Common.Util.DataPipes;
  using JetBrains.Lifetimes;

  public class BeControl
  {
  }

  public class BeIcon : BeControl
  {
    public BeIcon(IconModel icon)
    {
      Icon = icon;
    }

    public IconModel Icon { get; }
  }

  public class BeLabel : BeControl
  {
    public BeLabel(string text, BeIcon icon)
    {
      Text = text;
      Icon = icon;
    }

    public string Text { get; }
    public BeIcon Icon { get; }
  }

  public class BeIndefiniteProgress : BeControl
  {
    public RdProperty<bool> InProgress { get; } = new RdProperty<bool>(false);
  }

  public class BeTreeGrid : BeControl
  {
    public RdProperty<BeControl> Progress { get; } = new RdProperty<BeControl>();
  }

  public class BeToggleButton : BeControl
  {
    public BeToggleButton(BeControl content, string text, string tooltip)
    {
      Content = content;
      Text = text;
      Tooltip = tooltip;
    }

    public BeControl Content { get; }
    public string Text { get; }
    public string Tooltip { get; }
    public RdProperty<bool> IsChecked { get; } = new RdProperty<bool>(false);
  }

  public static class RdDataPipesEx
  {
    public static void BindToRd<T>(this IDataProvider<T> provider, Lifetime lifetime, RdProperty<T> property)
    {
      property.Value = provider.Value;
      provider.Changed.Advise(lifetime, value => property.Value = value);
    }

    /// <summary>
    /// The front end starts from the back end's value; after that a change on either side reaches the other.
    /// </summary>
    public static void BindTwoWayRd<T>(this IDataController<T> controller, Lifetime lifetime, RdProperty<T> property)
    {
      controller.BindToRd(lifetime, property);
      property.Advise(lifetime, value => controller.Value = value);
    }
  }
}

namespace JetBrains.DotTrace.Ide.Rider
{
  public enum OrderBy
  {
    Ascending,
    Descending
  }

  /// <summary>
  /// A column of the snapshot list to sort by (generated with the profiler's front-end model).
  /// </summary>
  public class SortKey
  {
    public SortKey(int column, OrderBy order)
    {
      Column = column;
      Order = order;
    }

    public int Column { get; }
    public OrderBy Order { get; }
  }
}

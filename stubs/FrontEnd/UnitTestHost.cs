// Stand-in for the IDE host's unit-test views shared with the front end: the active session, its tree of nodes and the selection in it; the test result conversions and icons; save-file dialogs and the switching task executor (JetBrains.ReSharper.Host.Features.UnitTesting.*, JetBrains.Application.UI.TreeModels.New, .Controls.FileSystem)
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.Application.UI.Progress;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rd.Base;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.ReSharper.UnitTestFramework.UI.VS.ViewModels;
using JetBrains.Rider.Model;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Application.UI.BindableLinq.Interfaces
{
  public interface IBindableView<out T> : IEnumerable<T> { }
}

namespace JetBrains.Application.UI.TreeModels.New
{
  public class TreeModel
  {
    public ReadWriteLock Lock { get; } = new ReadWriteLock();
  }

  public interface ITreeModelNode
  {
    TreeModel Model { get; }
    bool IsDisposed { get; }
    IBindableView<ITreeModelNode> Children { get; }
    object DataValue { get; }
  }

  /// <summary>
  /// A node of a tree view with the value it shows and its child nodes.
  /// </summary>
  public class TreeModelNode : ITreeModelNode
  {
    private readonly List<ITreeModelNode> myChildren;

    public TreeModelNode(TreeModel model, object dataValue, params TreeModelNode[] children)
    {
      Model = model;
      DataValue = dataValue;
      myChildren = children.ToList<ITreeModelNode>();
    }

    public TreeModel Model { get; }
    public bool IsDisposed { get; set; }
    public IBindableView<ITreeModelNode> Children => new View(myChildren);
    public object DataValue { get; }

    private class View : List<ITreeModelNode>, IBindableView<ITreeModelNode>
    {
      public View(IEnumerable<ITreeModelNode> nodes) : base(nodes) { }
    }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.UI.VS.ViewModels
{
  public interface IUnitTestSessionDescriptor
  {
    IUnitTestSession Session { get; }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.UI
{
  public static class UnitTestIconManager
  {
    public static IconId GetStateImage(UnitTestStatus status, bool outdated) => new IconId("UnitTest." + status + (outdated ? ".Outdated" : ""));
  }
}

namespace JetBrains.ReSharper.Host.Features.UnitTesting
{
  public static class UnitTestResultStatusEx
  {
    public static RdUnitTestStatus ToRd(this UnitTestResultStatus status) =>
      status == UnitTestResultStatus.Failed ? RdUnitTestStatus.Failed : status == UnitTestResultStatus.Success ? RdUnitTestStatus.Success : RdUnitTestStatus.Unknown;
  }
}

namespace JetBrains.ReSharper.Host.Features.UnitTesting.Elements { internal static class NamespaceAnchor { } }

namespace JetBrains.ReSharper.Host.Features.UnitTesting.Sessions
{
  using JetBrains.Application.UI.TreeModels.New;

  public class RdUnitTestTreeDescriptor
  {
    /// <summary>
    /// The ids of the nodes selected in the front end's tree; no value until the front end tells one.
    /// </summary>
    public RdProperty<List<int>> SelectedNodes { get; } = new RdProperty<List<int>>();
  }

  public class RdUnitTestSession
  {
    public RdUnitTestTreeDescriptor TreeDescriptor { get; } = new RdUnitTestTreeDescriptor();
  }

  /// <summary>
  /// The tree of a session's view, its nodes found by the ids the front end knows them by.
  /// </summary>
  public class RiderUnitTestTreeHost
  {
    private readonly Dictionary<int, object> myItems = new Dictionary<int, object>();

    public void Add(int id, object item)
    {
      lock (myItems)
        myItems[id] = item;
    }

    public T GetItemById<T>(int id) where T : class
    {
      lock (myItems)
        return myItems.TryGetValue(id, out var item) ? item as T : null;
    }
  }

  public class RiderUnitTestSessionDescriptor : IUnitTestSessionDescriptor
  {
    public RiderUnitTestSessionDescriptor(IUnitTestSession session)
    {
      Session = session;
    }

    public IUnitTestSession Session { get; }
    public RdUnitTestSession RdSession { get; } = new RdUnitTestSession();
    public RiderUnitTestTreeHost TreeHost { get; } = new RiderUnitTestTreeHost();
  }

  /// <summary>
  /// The session whose view is active in the front end.
  /// </summary>
  [SolutionComponent]
  public class RiderUnitTestSessionConductor
  {
    public RiderUnitTestSessionConductor(Lifetime lifetime)
    {
      ActiveSession = new Property<IUnitTestSessionDescriptor>(lifetime, "RiderUnitTestSessionConductor.ActiveSession");
    }

    public IProperty<IUnitTestSessionDescriptor> ActiveSession { get; }
  }
}

namespace JetBrains.Platform.RdFramework.Util
{
  public static class RdFlowEx
  {
    public static bool HasValue<T>(this RdProperty<T> property) => property.HasValue;

    public static void FlowInto<T>(this RdProperty<T> source, Lifetime lifetime, IProperty<T> target) => source.Advise(lifetime, value => target.Value = value);

    public static void Advise(this ISimpleSignal source, Lifetime lifetime, RdSignal<JetBrains.Core.Unit> target) => source.Advise(lifetime, () => target.Fire(JetBrains.Core.Unit.Instance));
  }
}

namespace JetBrains.Application.UI.Controls.FileSystem
{
  public class ChooseFileType
  {
    private ChooseFileType(string extension, string description)
    {
      Extension = extension;
      Description = description;
    }

    public string Extension { get; }
    public string Description { get; }

    public static ChooseFileType Add(string extension, string description) => new ChooseFileType(extension, description);
  }

  public interface ICommonFileDialogs
  {
    FileSystemPath BrowseForSaveFile(string title, ChooseFileType fileType, FileSystemPath initialFolder);
  }

  /// <summary>
  /// Save dialogs answered with the file a caller set; none means the dialog was cancelled.
  /// </summary>
  [ShellComponent]
  public class CommonFileDialogs : ICommonFileDialogs
  {
    public FileSystemPath Answer { get; set; }

    public FileSystemPath BrowseForSaveFile(string title, ChooseFileType fileType, FileSystemPath initialFolder) => Answer;
  }
}

namespace JetBrains.Application.UI.Progress
{
  public enum TaskThreadAffinity
  {
    BackgroundThread,
    MainThread
  }

  [ShellComponent]
  public class UITaskExecutorSwitchingImplementation
  {
    private readonly TaskExecutor myExecutor = new TaskExecutor();

    public TaskExecutor CreateExecutor(TaskThreadAffinity affinity) => myExecutor;
  }
}

// Stand-in for the IDE platform's project model: a solution with its projects, load tasks and solution settings (JetBrains.ProjectModel)
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Settings;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.ProjectModel
{
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class SolutionComponentAttribute : Attribute { }

  public interface IProjectModelZone : IZone { }

  public interface IProject
  {
    string Name { get; }
    IEnumerable<FileSystemPath> GetOutputFilePaths();
    bool IsWebProject();
    bool IsWebApplication();
    IEnumerable<TargetFrameworkId> TargetFrameworkIds { get; }
    string GetOutputAssemblyName(TargetFrameworkId targetFrameworkId);
    bool IsValid();
    bool IsProjectFromUserView();
  }

  public interface IProjectFile
  {
    FileSystemPath Location { get; }
    IProject GetProject();
  }

  public interface ISolution
  {
    FileSystemPath SolutionFilePath { get; }
    IEnumerable<IProject> GetAllProjects();
    IList<IDeclaredElement> DeclaredElements { get; }
    T GetComponent<T>();
  }

  /// <summary>
  /// A project with its output assemblies, one for each target framework it builds for.
  /// </summary>
  public class Project : IProject
  {
    private readonly FileSystemPath[] myOutputs;
    private readonly bool myIsWeb;

    public Project(string name, bool isWeb, params FileSystemPath[] outputs)
    {
      Name = name;
      myIsWeb = isWeb;
      myOutputs = outputs;
    }

    public string Name { get; }
    public IList<TargetFrameworkId> TargetFrameworks { get; } = new List<TargetFrameworkId>();
    public IEnumerable<FileSystemPath> GetOutputFilePaths() => myOutputs;
    public bool IsWebProject() => myIsWeb;
    public bool IsWebApplication() => myIsWeb;
    public IEnumerable<TargetFrameworkId> TargetFrameworkIds => TargetFrameworks;
    /// <summary>
    /// Always true here, as is IsProjectFromUserView; the platform's project stops being valid once
    /// it is removed or unloaded.
    /// </summary>
    public bool IsValid() => true;
    public bool IsProjectFromUserView() => true;

    public string GetOutputAssemblyName(TargetFrameworkId targetFrameworkId)
    {
      var index = TargetFrameworks.IndexOf(targetFrameworkId);
      // The name here is the file name, without extension, of the output at the framework's index,
      // clamped to the outputs (an unknown framework, index -1, takes the first), or the project
      // name when there are none; the platform takes it from the project's build settings.
      return myOutputs.Length == 0 ? Name : myOutputs[Math.Max(0, Math.Min(index, myOutputs.Length - 1))].NameWithoutExtension;
    }
  }

  public class ProjectFile : IProjectFile
  {
    private readonly IProject myProject;

    public ProjectFile(IProject project, FileSystemPath location)
    {
      myProject = project;
      Location = location;
    }

    public FileSystemPath Location { get; }
    public IProject GetProject() => myProject;
  }

  public class Solution : ISolution, JetBrains.Application.Components.IContainerOwner
  {
    private readonly List<IProject> myProjects;

    public Solution(FileSystemPath solutionFilePath, IEnumerable<IProject> projects, IEnumerable<IDeclaredElement> declaredElements = null)
    {
      SolutionFilePath = solutionFilePath;
      myProjects = projects.ToList();
      DeclaredElements = (declaredElements ?? Enumerable.Empty<IDeclaredElement>()).ToList();
    }

    public FileSystemPath SolutionFilePath { get; }
    public JetBrains.Application.Components.ComponentContainer Container { get; set; }
    public IEnumerable<IProject> GetAllProjects() => myProjects;
    public JetBrains.DataFlow.Signal<IProject> ProjectAdded { get; } = new JetBrains.DataFlow.Signal<IProject>("Solution.ProjectAdded");
    public JetBrains.DataFlow.Signal<IProject> ProjectRemoved { get; } = new JetBrains.DataFlow.Signal<IProject>("Solution.ProjectRemoved");

    public void AddProject(IProject project)
    {
      myProjects.Add(project);
      ProjectAdded.Fire(project);
    }

    public void RemoveProject(IProject project)
    {
      myProjects.Remove(project);
      ProjectRemoved.Fire(project);
    }
    public T GetComponent<T>() => Container.GetComponent<T>();
    public IList<IDeclaredElement> DeclaredElements { get; }
  }
}

namespace JetBrains.ProjectModel.Interfaces
{
  using JetBrains.DataFlow;
  using JetBrains.Lifetimes;

  /// <summary>
  /// The target framework each project is currently shown for: its first one.
  /// </summary>
  [SolutionComponent]
  public class ProjectContext
  {
    public ProjectContext(Lifetime lifetime)
    {
      ContextChanged = new SimpleSignal(lifetime, "ProjectContext.ContextChanged");
    }

    public ISimpleSignal ContextChanged { get; }

    public TargetFrameworkId GetCurrentTargetFrameworkId(IProject project) => project.TargetFrameworkIds.FirstOrDefault();
  }
}

namespace JetBrains.ProjectModel.Tasks
{
  public enum SolutionLoadTaskKinds
  {
    Done
  }

  public class SolutionLoadTask
  {
    public SolutionLoadTask(string name, SolutionLoadTaskKinds kind, Action action)
    {
      Name = name;
      Kind = kind;
      Action = action;
    }

    public string Name { get; }
    public SolutionLoadTaskKinds Kind { get; }
    public Action Action { get; }
  }

  public interface ISolutionLoadTasksScheduler
  {
    void EnqueueTask(SolutionLoadTask task);
  }

  /// <summary>
  /// The solution given to the container is already loaded, so each task runs as it is enqueued.
  /// </summary>
  [SolutionComponent]
  public class SolutionLoadTasksScheduler : ISolutionLoadTasksScheduler
  {
    public void EnqueueTask(SolutionLoadTask task) => task.Action();
  }
}

namespace JetBrains.ProjectModel.Settings.Storages
{
  [SolutionComponent]
  public class SolutionSettingsStoragePersonal
  {
    public SolutionSettingsStoragePersonal(ISolution solution)
    {
      MountPoint = new SettingsStorageMountPoint(solution.SolutionFilePath.FullPath + ".DotSettings.user");
    }

    public ISettingsStorageMountPoint MountPoint { get; }
  }
}

namespace JetBrains.ProjectModel.DataContext
{
  using JetBrains.Application.DataContext;

  public static class ProjectModelDataConstants
  {
    public static readonly DataConstant<ISolution> SOLUTION = new DataConstant<ISolution>("SOLUTION");
  }

  public static class SolutionDataContextEx
  {
    /// <summary>
    /// A data context over the solution's components that holds the solution.
    /// </summary>
    public static IDataContext ToDataContext(this ISolution solution) =>
      new JetBrains.Application.DataContext.DataContext(((Solution) solution).Container).With(ProjectModelDataConstants.SOLUTION, solution);
  }
}

// Stand-in for the IDE platform's project model: a solution with its projects, load tasks and solution settings (JetBrains.ProjectModel)
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Settings;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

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
  }

  public interface ISolution
  {
    FileSystemPath SolutionFilePath { get; }
    IEnumerable<IProject> GetAllProjects();
    IList<IDeclaredElement> DeclaredElements { get; }
  }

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
    public IEnumerable<FileSystemPath> GetOutputFilePaths() => myOutputs;
    public bool IsWebProject() => myIsWeb;
    public bool IsWebApplication() => myIsWeb;
  }

  public class Solution : ISolution
  {
    private readonly List<IProject> myProjects;

    public Solution(FileSystemPath solutionFilePath, IEnumerable<IProject> projects, IEnumerable<IDeclaredElement> declaredElements = null)
    {
      SolutionFilePath = solutionFilePath;
      myProjects = projects.ToList();
      DeclaredElements = (declaredElements ?? Enumerable.Empty<IDeclaredElement>()).ToList();
    }

    public FileSystemPath SolutionFilePath { get; }
    public IEnumerable<IProject> GetAllProjects() => myProjects;
    public IList<IDeclaredElement> DeclaredElements { get; }
  }
}

namespace JetBrains.ProjectModel.Interfaces
{
  [SolutionComponent]
  public class ProjectContext
  {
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

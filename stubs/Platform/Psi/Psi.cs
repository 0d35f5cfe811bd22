// Stand-in for the IDE's code model and navigation: declared elements with their source positions, locks, context navigation and editor navigation (JetBrains.ReSharper.Psi, JetBrains.ReSharper.Feature.Services)
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.IDE;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.ReSharper.Psi
{
  public interface IDeclaredElement
  {
    string ShortName { get; }
    string ContainingTypeName { get; }
    IList<ProjectFileTextRange> Declarations { get; }
  }

  /// <summary>
  /// A type member of the solution's code, given with the places where it is declared.
  /// </summary>
  public class DeclaredElement : IDeclaredElement
  {
    public DeclaredElement(string containingTypeName, string shortName, params ProjectFileTextRange[] declarations)
    {
      ContainingTypeName = containingTypeName;
      ShortName = shortName;
      Declarations = declarations;
    }

    public string ShortName { get; }
    public string ContainingTypeName { get; }
    public IList<ProjectFileTextRange> Declarations { get; }

    public override string ToString() => ContainingTypeName + "." + ShortName;
  }

  public class ProjectFileTextRange
  {
    public ProjectFileTextRange(FileSystemPath file, int offset)
    {
      File = file;
      Offset = offset;
    }

    public FileSystemPath File { get; }
    public int Offset { get; }

    public override string ToString() => File.FullPath + ":" + Offset;
  }

  public static class PsiDataConstants
  {
    public static readonly DataConstant<IDeclaredElement[]> DECLARED_ELEMENTS = new DataConstant<IDeclaredElement[]>("DECLARED_ELEMENTS");
  }

  public class CompilationContextCookie : IDisposable
  {
    /// <summary>
    /// Sets no compilation context here; the platform sets the universal one for the cookie's life
    /// when none is set.
    /// </summary>
    public static IDisposable GetExplicitUniversalContextIfNotSet() => new CompilationContextCookie();

    public void Dispose() { }
  }
}

namespace JetBrains.ReSharper.Psi.CSharp
{
  public interface ILanguageCSharpZone : IZone { }
}

namespace JetBrains.ReSharper.Resources.Shell
{
  public interface PsiFeaturesImplZone : IZone { }

  /// <summary>
  /// Holds the read lock of the code model while it lives.
  /// </summary>
  public class ReadLockCookie : IDisposable
  {
    private static readonly object ourLock = new object();

    private ReadLockCookie()
    {
      // A Monitor makes this lock exclusive, one thread at a time; the platform's read lock lets
      // several threads read at once.
      System.Threading.Monitor.Enter(ourLock);
    }

    public static ReadLockCookie Create() => new ReadLockCookie();

    public void Dispose() => System.Threading.Monitor.Exit(ourLock);
  }
}

namespace JetBrains.IDE
{
  public enum TabOptions
  {
    Default,
    PreviewIfPossible
  }

  /// <summary>
  /// Opens files in the editor; keeps where each navigation went.
  /// </summary>
  public static class EditorNavigation
  {
    public static List<ProjectFileTextRange> Visited { get; } = new List<ProjectFileTextRange>();

    public static void OpenAt(ProjectFileTextRange range, bool activate, TabOptions options)
    {
      // Nothing opens here: the range is only added to Visited, and activate and options are
      // ignored, while the platform opens the file at that place.
      lock (Visited)
        Visited.Add(range);
    }
  }
}

namespace JetBrains.ReSharper.Feature.Services.Navigation
{
  public interface IContextSearch { }

  public interface IDeclaredElementNavigationService
  {
    void ExecuteCandidates(IEnumerable<IDeclaredElement> candidates, PopupWindowContextSource source, bool transferFocus);
  }

  /// <summary>
  /// Goes to the declaration of a single candidate; several candidates are offered for choice.
  /// </summary>
  [ShellComponent]
  public class DeclaredElementNavigationService : IDeclaredElementNavigationService
  {
    public List<IDeclaredElement[]> OfferedChoices { get; } = new List<IDeclaredElement[]>();

    public void ExecuteCandidates(IEnumerable<IDeclaredElement> candidates, PopupWindowContextSource source, bool transferFocus)
    {
      var all = candidates.ToArray();
      if (all.Length == 1 && all[0].Declarations.Count > 0)
        EditorNavigation.OpenAt(all[0].Declarations[0], transferFocus, TabOptions.Default);
      else
        OfferedChoices.Add(all);
    }
  }
}

namespace JetBrains.ReSharper.Feature.Services.Navigation.NavigationExtensions
{
  public static class NavigationExtensions
  {
    public static void Navigate(this ProjectFileTextRange range, PopupWindowContextSource source, bool transferFocus, TabOptions tabOptions) =>
      EditorNavigation.OpenAt(range, transferFocus, tabOptions);
  }
}

namespace JetBrains.ReSharper.Feature.Services.Menu
{
  using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;

  [ActionGroup]
  public class ContextNavigateOpenInGroup : IAction { }
}

namespace JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation
{
  public enum NavigationActionGroup
  {
    Important,
    Other
  }

  [AttributeUsage(AttributeTargets.Class)]
  public class ContextNavigationProviderAttribute : JetBrains.Application.ShellComponentAttribute { }

  public class ContextNavigation
  {
    public ContextNavigation(string title, Action execute)
    {
      Title = title;
      Execute = execute;
    }

    /// <summary>
    /// Icon and group are dropped here; the platform's navigation keeps them.
    /// </summary>
    public ContextNavigation(string title, string icon, NavigationActionGroup group, Action execute) : this(title, execute)
    {
    }

    public string Title { get; }
    public Action Execute { get; }
  }

  public interface INavigateFromHereProvider
  {
    IEnumerable<ContextNavigation> CreateWorkflow(IDataContext dataContext);
  }

  /// <summary>
  /// A navigation action that runs what its provider offers for the data context.
  /// </summary>
  public abstract class ContextNavigationActionBase<TProvider> : IExecutableAction where TProvider : class, INavigateFromHereProvider
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) =>
      context.TryGetComponent<TProvider>()?.CreateWorkflow(context).Any() == true;

    public void Execute(IDataContext context, DelegateExecute nextExecute) =>
      context.GetComponent<TProvider>().CreateWorkflow(context).FirstOrDefault()?.Execute();
  }
}

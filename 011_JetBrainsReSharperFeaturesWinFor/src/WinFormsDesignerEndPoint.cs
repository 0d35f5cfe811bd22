/*
 * Opens a Windows Forms designer window for one source file and runs a message loop until that
 * window closes. A CodeDom loader parses the file into a compile unit and writes the edited unit
 * back when flushed. A property grid beside the design view shows the current selection, with the
 * named property preselected. Load errors are printed to the console, Alt+F4 closes the window
 * through a message filter, and types named by the designed code are looked up among assemblies
 * already loaded into the current domain.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External;

public class WinFormsDesignerEndPoint : MarshalByRefObject
{
  /// <summary>
  /// Windows sends this message for a key pressed while Alt is held; the Alt+F4 filter compares
  /// against it.
  /// </summary>
  private const int WM_SYSKEYDOWN = 0x0104;

  public void Start(string path, string property)
  {
    var application = new WinFormsApplication();
    var surface = new DesignSurface();
    var loader = new CompileUnitLoader(path);
    var propertyGrid = new PropertyGrid {Dock = DockStyle.Right, Width = 300};
    var window = new Form {Text = Path.GetFileName(path), Width = 1000, Height = 700};
    window.Controls.Add(propertyGrid);
    // The loader is flushed before the surface is disposed, so pending edits reach the file first.
    // Ending the thread's message loop then lets application.Run return.
    window.FormClosed += (_, _) =>
    {
      loader.Flush();
      surface.Dispose();
      Application.ExitThread();
    };
    // The filter sees this thread's messages before they are dispatched.
    Application.AddMessageFilter(new CloseOnAltF4(window));

    surface.Loaded += (_, e) =>
    {
      if (e.HasSucceeded)
        return;
      var errors = e.Errors.OfType<Exception>().ToList();
      // When VsComparabilityProcessor judges the base exceptions to be related, one fixed message
      // replaces the list of error messages.
      Console.WriteLine(VsComparabilityProcessor.HasVsRelatedErrors(errors.Select(error => error.GetBaseException()))
        ? VsComparabilityProcessor.ComparabilityProblemMessage
        : string.Join(Environment.NewLine, errors.Select(error => error.Message)));
    };

    // Loading and window setup are handed to application.Queue before application.Run starts. If
    // the surface did not load, the loop is ended and no window is ever shown.
    application.Queue(() =>
    {
      surface.BeginLoad(loader);
      if (!surface.IsLoaded)
      {
        Application.ExitThread();
        return;
      }

      var host = (IDesignerHost) surface.GetService(typeof(IDesignerHost));
      var selection = (ISelectionService) surface.GetService(typeof(ISelectionService));
      // The handler is attached before the root component is selected, so the first selection
      // already fills the grid that SelectProperty then searches.
      selection.SelectionChanged += (_, _) => propertyGrid.SelectedObjects = selection.GetSelectedComponents().Cast<object>().ToArray();
      selection.SetSelectedComponents(new[] {host.RootComponent});
      SelectProperty(propertyGrid, property);

      var view = (Control) surface.View;
      view.Dock = DockStyle.Fill;
      window.Controls.Add(view);
      // Docking follows reverse z-order, so bringing the view to the front makes it dock last and
      // fill only the space the right-docked grid leaves.
      view.BringToFront();
      window.Text = host.RootComponent.Site.Name + " [Design]";
      window.Show();
    });
    application.Run();
  }

  private static void SelectProperty(PropertyGrid propertyGrid, string property)
  {
    // Climbs to the top grid item, then searches depth-first for a property item whose label
    // equals the name. With no selected item or no match, the grid's selection stays as it was.
    var root = propertyGrid.SelectedGridItem;
    while (root?.Parent != null)
      root = root.Parent;
    var item = Descendants(root).FirstOrDefault(i => i.GridItemType == GridItemType.Property && i.Label == property);
    if (item != null)
      propertyGrid.SelectedGridItem = item;
  }

  /// <summary>
  /// Yields items in pre-order, each child before that child's own descendants, so the first match
  /// is the shallowest one along the earliest branch.
  /// </summary>
  private static IEnumerable<GridItem> Descendants(GridItem item)
  {
    if (item == null)
      yield break;
    foreach (GridItem child in item.GridItems)
    {
      yield return child;
      foreach (var descendant in Descendants(child))
        yield return descendant;
    }
  }

  private sealed class CloseOnAltF4 : IMessageFilter
  {
    private readonly Form myWindow;

    public CloseOnAltF4(Form window)
    {
      myWindow = window;
    }

    public bool PreFilterMessage(ref Message m)
    {
      // Only Alt+F4 is handled. Returning true swallows the message, so the window closes once and
      // the keystroke goes no further.
      if (m.Msg != WM_SYSKEYDOWN || m.WParam != DesignerNativeCalls.VK_F4)
        return false;
      myWindow.Close();
      return true;
    }
  }

  private sealed class LoadedTypesResolutionService : ITypeResolutionService
  {
    public Assembly GetAssembly(AssemblyName name) => GetAssembly(name, false);

    public Assembly GetAssembly(AssemblyName name, bool throwOnError) => Assembly.Load(name);

    public string GetPathOfAssembly(AssemblyName name) => GetAssembly(name).Location;

    public Type GetType(string name) => GetType(name, false);

    public Type GetType(string name, bool throwOnError) => GetType(name, throwOnError, false);

    /// <summary>
    /// Tries Type.GetType first, which finds only types in the calling and core assemblies unless
    /// the name is assembly-qualified. It then tries each assembly already loaded into the domain
    /// in turn, and only when none knows the name does throwOnError choose between
    /// TypeLoadException and null.
    /// </summary>
    public Type GetType(string name, bool throwOnError, bool ignoreCase) =>
      Type.GetType(name, false, ignoreCase) ??
      AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name, false, ignoreCase)).FirstOrDefault(type => type != null) ??
      (throwOnError ? throw new TypeLoadException(name) : null);

    public void ReferenceAssembly(AssemblyName name)
    {
    }
  }

  private sealed class CompileUnitLoader : CodeDomDesignerLoader
  {
    private readonly string myPath;

    public CompileUnitLoader(string path)
    {
      myPath = path;
    }

    protected override CodeDomProvider CodeDomProvider { get; } = new CSharpCodeProvider();

    protected override ITypeResolutionService TypeResolutionService { get; } = new LoadedTypesResolutionService();

    /// <summary>
    /// BeginLoad calls Parse, which reads the whole file as bytes and hands them to
    /// TryGetCompileUnit.
    /// </summary>
    protected override CodeCompileUnit Parse() => File.ReadAllBytes(myPath).TryGetCompileUnit();

    protected override void Write(CodeCompileUnit unit)
    {
      // Overwrites the source file with the serialized unit, then prints the generated code to the
      // console.
      File.WriteAllBytes(myPath, unit.Serialize());
      Console.WriteLine(CodeDomExtensions.GenerateCode(unit));
    }
  }
}

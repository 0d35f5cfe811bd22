/*
 * Runs two command-line jobs against a component container built from the threading and coverage
 * filter assemblies. Filters opens the settings stored in a given file, optionally adds one
 * exclude filter, and prints every include and exclude filter. Report builds a workspace holding a
 * fixed six-node coverage tree and writes it in the requested format beside the output path. Each
 * job owns a lifetime definition that is disposed when the method returns, ending the lifetime
 * given to the container and to everything created on it.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Components;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace Example
{
  /// <summary>
  /// The IDE's part for the coverage core: the shell over the settings, and a workspace with a small snapshot.
  /// </summary>
  public static class Coverage
  {
    /// <summary>
    /// Returns 2 when the filter text does not parse, otherwise 0. Any command other than
    /// add-exclude only lists the filters.
    /// </summary>
    public static int Filters(string settingsFile, string command, string filterText)
    {
      using var lifetime = new LifetimeDefinition();
      // The path is made absolute, so a relative settings file resolves against the current
      // directory.
      var shell = Start(lifetime.Lifetime, new SettingsStore(FileSystemPath.Parse(Path.GetFullPath(settingsFile))));
      var accessor = shell.GetComponent<IFilterSettingsAccessor>();
      if (command == "add-exclude")
      {
        if (!CoverageFilterSettingsStringParser.TryParse(filterText, out var filter))
        {
          Console.Error.WriteLine("a filter is module;version;class;function");
          return 2;
        }
        accessor.AddExcludeCoverageFilters(new[] {filter});
      }
      var filters = accessor.GetCoverageFilters();
      foreach (var include in filters.IncludeFilters)
        Console.WriteLine("include " + include);
      foreach (var exclude in filters.ExcludeFilters)
        Console.WriteLine("exclude " + exclude);
      return 0;
    }

    public static int Report(string format, string outFile)
    {
      using var lifetime = new LifetimeDefinition();
      var shell = Start(lifetime.Lifetime, new SettingsStore());
      var output = FileSystemPath.Parse(Path.GetFullPath(outFile));
      var workspace = shell.GetComponent<WorkspacesRegistry>().CreateWorkspace(lifetime.Lifetime, output.NameWithoutExtension);
      // The two numbers of each parent are the sums of its children's. Run with 4 and 5 plus Stop
      // with 1 and 5 give Worker 5 and 10, and that pair repeats up to the root.
      workspace.LoadSnapshot(new CoverageNode(1, CoverageNodeKind.Root, "All", 5, 10,
        new CoverageNode(2, CoverageNodeKind.Module, "App.dll", 5, 10,
          new CoverageNode(3, CoverageNodeKind.Namespace, "App", 5, 10,
            new CoverageNode(4, CoverageNodeKind.Type, "Worker", 5, 10,
              new CoverageNode(5, CoverageNodeKind.Member, "Run", 4, 5),
              new CoverageNode(6, CoverageNodeKind.Member, "Stop", 1, 5))))));
      var presentation = shell.GetComponent<IWorkspacePresentationFactory>().CreatePresentation(lifetime.Lifetime, workspace, new object[0]);
      // Points the save dialog component at the output's folder, where the report file is then
      // looked for.
      shell.GetComponent<FileSaveDialog>().Folder = output.Parent;
      // Any format other than html, json or xml, for example csv, falls back to the NDepend
      // presenter.
      IReportBuilderPresenter presenter = format switch
      {
        "html" => presentation.GetComponent<IHtmlReportBuilderPresenter>(),
        "json" => presentation.GetComponent<IJsonReportBuilderPresenter>(),
        "xml" => presentation.GetComponent<IDetailedXmlReportBuilderPresenter>(),
        _ => presentation.GetComponent<INDependReportBuilderPresenter>()
      };
      presenter.Build();
      // The expected file is the output's base name plus the presenter's default extension. For
      // example, out/result.txt becomes out/result followed by that extension, whatever extension
      // was given.
      var written = output.Parent.Combine(output.NameWithoutExtension + presenter.DefaultExtension);
      // A missing file is reported as not written, but the exit code stays 0.
      Console.WriteLine($"{presenter.PresentableFormatName} report: {written} ({(written.ExistsFile ? new FileInfo(written.FullPath).Length + " bytes" : "not written")})");
      return 0;
    }

    private static ComponentContainer Start(Lifetime lifetime, SettingsStore settings) =>
      new ComponentContainer(lifetime, new[] {typeof(IThreading).Assembly, typeof(FilterScope).Assembly}, settings);
  }
}

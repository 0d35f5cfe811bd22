namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  /// <summary>
  /// The notifications of solution coverage: its operations, warnings and errors.
  /// </summary>
  public interface ISolutionCoverageNotificationsSink : INotificationsSink
  {
  }

  public class AssembliesSynchronizedEventArgs : System.EventArgs
  {
    public AssembliesSynchronizedEventArgs(System.Collections.Generic.IReadOnlyCollection<string> assemblies)
    {
      Assemblies = assemblies;
    }

    public System.Collections.Generic.IReadOnlyCollection<string> Assemblies { get; }
  }
}

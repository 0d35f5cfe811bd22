using System.Collections.Generic;
using JetBrains.Application.DataContext;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  /// <summary>
  /// Gives the data of the items with these ids in a control of the front end.
  /// </summary>
  public delegate IEnumerable<IDataRule> GetDataRules(List<string> nodeIds);
}

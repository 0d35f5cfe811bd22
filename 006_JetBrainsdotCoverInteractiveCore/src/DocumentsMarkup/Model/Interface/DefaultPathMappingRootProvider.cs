using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.DocumentsMarkup.Model.Interface
{
  [ShellComponent]
  public class DefaultPathMappingRootProvider : IPathMappingRootProvider
  {
    /// <summary>
    /// Always a null property, so consumers never receive a mapping root from this provider.
    /// </summary>
    public IProperty<FileSystemPath> RootPath => NullProperty<FileSystemPath>.Instance;
  }
}

/*
 * Exposes the root path used for path mapping as an observable property.
 */
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.DocumentsMarkup.Model.Interface
{
  public interface IPathMappingRootProvider
  {
    IProperty<FileSystemPath> RootPath { get; }
  }
}

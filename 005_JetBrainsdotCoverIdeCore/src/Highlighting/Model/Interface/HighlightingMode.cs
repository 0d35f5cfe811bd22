/*
 * Chooses whether coverage is shown as markers, as full-line highlighting, or as both.
 */
namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface
{
  public enum HighlightingMode
  {
    OnlyMarkers,
    OnlyFullLine,
    MarkersAndFullLine
  }
}

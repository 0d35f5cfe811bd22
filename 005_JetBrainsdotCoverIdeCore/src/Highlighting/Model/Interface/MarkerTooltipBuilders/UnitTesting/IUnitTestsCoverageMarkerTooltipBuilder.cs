/*
 * Builds a rich text marker tooltip from statement coverage info whose details are unit test
 * coverage details, so each statement's test counts and covering tests are available.
 */
using System.Collections.Generic;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.UI.RichText;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting
{
  public interface IUnitTestsCoverageMarkerTooltipBuilder
  {
    RichTextBlock BuildTooltip(
      IEnumerable<StatementCoverageInfo<IUnitTestsCoverageDetails>> statementsCoverageInfo);
  }
}

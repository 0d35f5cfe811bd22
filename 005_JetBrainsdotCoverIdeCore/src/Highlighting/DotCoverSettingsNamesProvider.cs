/*
 * Builds settings names for dotCover highlighting attributes by reusing a prefix-based base
 * provider, which gets its two strings from the constructor, and adds its own external naming.
 */
using JetBrains.TextControl.DocumentMarkup;

namespace JetBrains.dotCover.Ide.Core.Highlighting
{
    internal class DotCoverSettingsNamesProvider : PrefixBasedSettingsNamesProvider
    {
        public DotCoverSettingsNamesProvider() : base("dotCover Code", "DOT_COVER")
        {
        }

        public override string GetExternalName(string attributeId)
        {
            // The external name is "dotCover." followed by the presentable name, reformatted by
            // the Rider helper into upper-case, dash-separated form.
            return "dotCover." + RiderDefaultHighlighterNamesProvider.ToUpperCaseDashSeparatedString(GetPresentableName(attributeId));
        }
    }
}

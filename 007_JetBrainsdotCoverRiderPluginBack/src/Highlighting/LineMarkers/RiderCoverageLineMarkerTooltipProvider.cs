/*
 * Serves error-stripe tooltips for markup highlighters to the frontend. For each markup adapter it
 * installs a handler on the tooltip extension that resolves the highlighter by id and returns its
 * error-stripe tooltip as HTML, or an empty HTML tooltip when no highlighter has that id.
 */
using JetBrains.Application.Changes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.Lifetimes;
using JetBrains.Rd.Tasks;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting.LineMarkers
{
  [SolutionComponent]
  internal class RiderCoverageLineMarkerTooltipProvider
  {
    private static readonly Key<TooltipProviderModel> ourMarkupExtensionKey =
      new Key<TooltipProviderModel>("DOT_COVER_TOOLTIP_PROVIDER_KEY");

    public RiderCoverageLineMarkerTooltipProvider(Lifetime lifetime, RiderMarkupHost riderMarkupHost)
    {
      riderMarkupHost.MarkupAdapters.View(lifetime, (adapterLifetime, adapter) =>
      {
        adapter.GetExtension(ourMarkupExtensionKey)?.GetTooltip.Set((lt, id) =>
        {
          var highlighter = adapter.GetHighlighter(id);
          // An unknown id still yields a successful task, with null content, so the request does
          // not fault.
          return highlighter == null
            ? RdTask<TooltipModel>.Successful(new HtmlStringTooltipModel(null, null))
            : RdTask<TooltipModel>.Successful(new HtmlStringTooltipModel(
              highlighter.TryGetTooltip(HighlighterTooltipKind.ErrorStripe).ToHtml(), null));
        });
      });
    }
  }
}

/*
 * Adds a "Coverage Tree" entry to the navigate-from-here menu that selects, in the active
 * workspace's coverage tree, the node mapped to the caret position in the current editor. The
 * provider offers the entry only when a coverage node id resolves for the context. It resolves the
 * id again when the entry runs and returns silently if that fails. Resolving needs an active
 * workspace with a snapshot container and an editor context. Selecting also needs a registered
 * presentation for that workspace that exposes a node selector component.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.SourceCodeMapping.Model.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.DataContext;
using JetBrains.ReSharper.Feature.Services.Menu;

namespace JetBrains.dotCover.Ide.Core.Navigation.Actions
{
    /// <summary>
    /// The action has no body of its own, and all of its behaviour comes from the generic base
    /// class parameterised with the provider below.
    /// </summary>
    [ActionAttribute("CoverageTree.Locate", "Coverage Tree", Id = 7798)]
    internal class OpenInCoverageTreeAction : ReSharper.Feature.Services.Navigation.ContextNavigation.ContextNavigationActionBase<LocateInCoverageTreeProvider>, INeedMainThreadToUpdateAction, IInsertLast<ContextNavigateOpenInGroup> { }

    [ReSharper.Feature.Services.Navigation.ContextNavigation.ContextNavigationProvider]
    public class LocateInCoverageTreeProvider : ReSharper.Feature.Services.Navigation.ContextNavigation.INavigateFromHereProvider
    {
        public System.Collections.Generic.IEnumerable<ReSharper.Feature.Services.Navigation.ContextNavigation.ContextNavigation> CreateWorkflow(IDataContext dataContext)
        {
            // Yields either zero entries or one. The lambda captures the data context, so the node
            // is looked up again when the entry is invoked, not at listing time.
            if (CanLocateInCoverageTree(dataContext))
                yield return new ReSharper.Feature.Services.Navigation.ContextNavigation.ContextNavigation("Coverage Tree", null, JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation.NavigationActionGroup.Other, () => LocateInCoverageTree(dataContext));
        }

        private static bool CanLocateInCoverageTree(IDataContext context) => TryGetCoverageNodeId(context, out CoverageNodeId _);

        private static void LocateInCoverageTree(IDataContext context)
        {
            // The id is re-resolved here rather than carried over from CreateWorkflow, and a
            // failed lookup ends the action without any effect.
            if (!TryGetCoverageNodeId(context, out CoverageNodeId nodeId))
                return;
            IWorkspacePresentation workspacePresentation = GetWorkspacePresentation(context);
            // Null-conditional chain: a missing presentation, or one without an
            // ICoverageNodesSelector component, leaves the tree selection untouched.
            workspacePresentation?.TryGetComponent<ICoverageNodesSelector>()?.SelectCoverageNode(nodeId);
        }

        private static bool TryGetCoverageNodeId(IDataContext context, out CoverageNodeId nodeId)
        {
            nodeId = null;
            // A null active workspace or a null snapshot container both give null here, which
            // makes the method return false before the editor is consulted.
            ILightContainer snapshotContainer = context.GetComponent<IActiveWorkspaceTracker>().ActiveWorkspace.Value?.SnapshotContainer.Value;
            if (snapshotContainer == null)
                return false;
            DocumentEditorContext editorContext = context.GetData(DocumentModelDataConstants.EDITOR_CONTEXT);
            if (editorContext == null)
                return false;
            // The outcome and the node id come entirely from the mapper, which is given the caret
            // offset and the active workspace's snapshot container.
            return context.GetComponent<IDocumentToCoverageTreeMapper>().TryGetCoverageNodeIdByDocumentOffset(editorContext.CaretOffset, snapshotContainer, out nodeId);
        }

        private static IWorkspacePresentation GetWorkspacePresentation(IDataContext context)
        {
            IWorkspace workspace = context.GetComponent<IActiveWorkspaceTracker>()
                .ActiveWorkspace.Value;
            WorkspaceId workspaceId = workspace?.GetComponent<WorkspaceId>();
            // When there is no active workspace, the chain yields a null id, so no registry lookup
            // is made and null is returned.
            return workspaceId == null
                ? null
                : context.GetComponent<IWorkspacePresentationsRegistry>()
                    .TryGetWorkspacePresentation(workspaceId);
        }
    }
}

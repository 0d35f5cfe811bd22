/*
 * Maps an open document to the output assembly path and current target framework id of the project
 * that owns it. It also republishes the project context's change signal so consumers can rebuild
 * that mapping when it may differ. The lookup goes from document to project file, project, current
 * target framework and output assembly name, all under the shell read lock, and yields null when
 * no project is found.
 */
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Distributions;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Gentle;
using JetBrains.DocumentManagers;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Interfaces;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
    [SolutionComponent]
    internal class DocumentContextProvider : IDocumentContextProvider
    {
        private readonly DocumentManager myDocumentManager;
        private readonly ProjectContext myProjectContext;
        private readonly IShellLocks myShellLocks;

        public DocumentContextProvider(Lifetime lifetime, DocumentManager documentManager, ProjectContext projectContext, IShellLocks shellLocks)
        {
            myDocumentManager = documentManager;
            myProjectContext = projectContext;
            myShellLocks = shellLocks;

            // The signal is tied to the component lifetime, and FlowInto forwards every firing of
            // the project context's signal while that lifetime lives.
            ContextChanged = new SimpleSignal(lifetime, "DocumentContextProvider.ContextChanged");
            
            myProjectContext.ContextChanged.FlowInto(lifetime, ContextChanged);
        }

        public DocumentContext TryGetCurrentDocumentContext(IDocument document)
        {
            // The read lock is held for the whole lookup so the project model is read
            // consistently.
            using (myShellLocks.UsingReadLock())
            {
                var projectFile = myDocumentManager.TryGetProjectFile(document);
                var project = projectFile?.GetProject();
                // This is null when the document has no project file or the file has no project,
                // so callers must handle a null context.
                if (project == null)
                    return null;
                var currentTargetFrameworkId = myProjectContext.GetCurrentTargetFrameworkId(project);
                var assemblyPath = project.GetOutputAssemblyName(currentTargetFrameworkId);
                // Storing the framework id's UniqueString makes contexts for one project differ
                // once its current target framework changes.
                return new DocumentContext(assemblyPath, currentTargetFrameworkId.UniqueString);
            }
        }
        
        public ISimpleSignal ContextChanged { get; }
    }
}

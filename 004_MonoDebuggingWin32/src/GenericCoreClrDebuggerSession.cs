/*
 * Attaches to a running .NET Core process by locating the dbgshim library for its runtime and
 * letting dbgshim create ICorDebug. The shim is first looked for next to the process's CoreCLR
 * binaries. On an x64 debugger host, the shim from the host's own runtime is preferred when one is
 * found. Once ICorDebug is available, the callback sets it on the session and attaches to the pid.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.Pinvoke;
using JetBrains.Debugger.CorApi.Pinvoke.Enums;
using JetBrains.Lifetimes;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Client;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Autofac;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.RazorPathResolution;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Win32.VersionSupport;
using Debugger.Common;

namespace Mono.Debugging.Win32
{
    [DebuggerSessionComponent(typeof(GenericCoreClrDebuggerType))]
    public class GenericCoreClrDebuggerSession : CoreClrDebuggerSession
    {
        public GenericCoreClrDebuggerSession(Lifetime lifetime, [NotNull] ILogger logger,
            ITypeDebugInfoProvider typeDebugInfoProvider, IExpressionRangeProvider expressionRangeProvider,
            ISourceHashCheckerProvider hashCheckerProvider,
            IRazorFilePathResolverManager razorPathResolverManager, IStackWalkerFactory stackWalkerFactory)
            : base(lifetime, logger, expressionRangeProvider, hashCheckerProvider, razorPathResolverManager,
                stackWalkerFactory)
        {
        }

        protected override void AttachToProcess(uint procId)
        {
            AssertMTA();

            // An empty dbgshim path means no shim was found in the process's CoreCLR directory, so
            // the attach stops with a startup exception.
            var coreClrBinariesDirectory = CoreClrBinariesLocator.GetCoreClrBinariesDirectoryForProcess((int) procId);
            var dbgShimPath = CoreClrDebugFiles.FromShimDirectory(coreClrBinariesDirectory).DbgShimLibrary;
            if (dbgShimPath.IsEmpty)
                throw new DebuggerStartupException($"Failed to find dbgshim path for process with pid {procId}", false);

            if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X64)
            {
                //In Windows x64, process can load Windows x32 coreclr.dll, so we can try to refind dbgshim library by current runtime properties
                dbgShimPath = CoreClrDebugFilesUtil.DbgShimLibraryFromCurrentRuntime(CoreClrBinariesLocator) ??
                              dbgShimPath;
            }

            // The interop wrapper is tied to the session lifetime.
            var dbgShimInterop = new DbgShimInterop(Lifetime, dbgShimPath);

            // RuntimeLoadTimeout is handed to the helper. Wait blocks until the helper's task
            // completes, so this method returns only after the callback has set ICorDebug and
            // attached to procId; a faulted task surfaces here as an exception.
            CoreClrDebuggerUtil.AttachDebuggerToProcess(dbgShimInterop, procId, RuntimeLoadTimeout, corDebug =>
            {
                SetICorDebug(corDebug.ICorDebug);
                CorDebugAttachPid(procId);
            }).Wait();
        }
    }
}

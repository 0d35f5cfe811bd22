/*
 * Starts, attaches to, or opens a dump of a .NET Framework process for the debugger session. To
 * launch, it reads the CLR version from the executable, falling back to the newest installed
 * runtime, creates an ICorDebug for that version, and then starts the process under it. To attach,
 * it instead picks one of the runtimes already loaded in the target process. In both cases
 * ICorDebug is set on the session before the process is created or attached. Dump debugging skips
 * version selection and opens a virtual process over the dump's data reader.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Core;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.ExternalValues;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.DataStructures;
using Microsoft.Diagnostics.Runtime;
using Microsoft.Diagnostics.Runtime.Utilities;
using Mono.Debugging.Architectures;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.StartInfos;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Tools;
using Mono.Debugging.Win32.API;
using Mono.Debugging.Win32.ClrDebugging;
using Mono.Debugging.Win32.Convert;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.RazorPathResolution;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Win32.VersionSupport;
using Debugger.Common;
using JetBrains.Debugger.CorApi.Pinvoke;
using Mono.Debugging.Win32.ClrDebugging.CorApi2_5;
using Mono.Debugging.Win32.ComInterfacesImpl.RuntimeEnumeration;
using ThreadState = System.Threading.ThreadState;

namespace Mono.Debugging.Win32
{
    [DebuggerSessionComponent(typeof(DesktopClrDebuggerType))]
    public class DesktopClrDebuggerSession : CorDebuggerSession
    {
        public DesktopClrDebuggerSession([NotNull] Lifetime lifetime, [NotNull] ILogger logger, [NotNull] ITypeDebugInfoProvider typeDebugInfoProvider,
            [NotNull] IExpressionRangeProvider expressionRangeProvider, ISourceHashCheckerProvider hashCheckerProvider,
            IRazorFilePathResolverManager razorPathResolverManager, IStackWalkerFactory stackWalkerFactory)
            : base(
                lifetime, logger, expressionRangeProvider, hashCheckerProvider,
                razorPathResolverManager, stackWalkerFactory)
        {
        }

        /// <summary>
        /// Launches the executable named in startInfo.Command under a new ICorDebug. The order
        /// matters: the runtime version is needed to create ICorDebug, and that instance is then
        /// passed to process creation.
        /// </summary>
        protected override void OnRun(DebuggerStartInfo startInfo)
        {
            if (startInfo == null)
                throw new ArgumentNullException(nameof(startInfo));

            AssertMTA();

            var envVariables = GetEnvVariables(startInfo);

            // The command must parse to an absolute, OS-compatible path. Any parse or assertion
            // failure is rethrown as a DebuggerException that quotes the command and keeps the
            // original exception as its inner exception.
            FileSystemPath filePath;
            try
            {
                filePath = FileSystemPath.Parse(startInfo.Command);
                filePath.AssertIsAbsolute();
                filePath.AssertIsOSCompatible();
            }
            catch (Exception e)
            {
                throw new DebuggerException("The path to the executable which should be run for debug, " + startInfo.Command.QuoteIfNeeded() + ", is not a valid file system path.", e);
            }

            string runtimeVersion;
            try
            {
                runtimeVersion = CorDebugFactory.GetDebuggerVersionFromFile(filePath);
            }
            catch (Exception x)
            {
                Logger.Warn($"Could not get Debugger Version from the executable file {filePath.QuoteIfNeeded()}. {x.RenderException().Message}");
                // This fallback runs when the executable's version cannot be read: the installed
                // versions are sorted and the last one is taken. With no installed runtimes,
                // LastOrDefault yields null, which the check below turns into an exception.
                runtimeVersion = CorDebugFactory.GetInstalledRuntimeVersions().OrderBy().LastOrDefault();
            }

            if (runtimeVersion == null)
            {
                throw new DebuggerException("Could not choose the CLR version for running the debugger.");
            }

            var corDebug = CorDebugFactory.CreateFromDebuggeeVersion(runtimeVersion);

            this.SetICorDebug(corDebug);

            try
            {
                // Null arguments become an empty string before being appended. The working
                // directory, the output redirection and the environment computed above are all
                // passed at creation.
                var corDebugProcess = CorDebugProcessFactory.CorDebugCreateProcess(Lifetime, Logger, corDebug, filePath, new CommandLineBuilderJet().AppendSwitch(startInfo.Arguments ?? ""), DebuggerStartInfoUtil.PrepareWorkingDirectory(startInfo), OnRun_SelectOutputRedirection(startInfo), envVariables);

                SetICorDebugProcess(corDebugProcess);
            }
            catch (COMException e)
            {
                // COM failures from process creation become a startup exception, whose third
                // argument is true only for this one HRESULT value.
                throw new DebuggerStartupException(e.Message, e, e.HResult == -2147024156);
            }
        }

        protected override void OnAttachToProcess(long processId)
        {
            OnAttachToProcess(processId, null);
        }

        /// <summary>
        /// Opens a crash dump instead of a live process. The data reader is closed when the session
        /// lifetime terminates, not when this method ends. Any failure is logged and rethrown as a
        /// startup exception with false as its third argument.
        /// </summary>
        public override void OnDebugDump(DebugDumpStartInfo startInfo)
        {
            var dataReader = startInfo.DataReader;

            this.Lifetime.AddAction(dataReader.Close);
            try
            {
                var clrDebugging =
                    new ClrDebugging.ClrDebugging(new DesktopClrDebuggingFactory());
                var virtualProcess = ClrDebuggingUtil.OpenVirtualProcess(clrDebugging, dataReader,
                    startInfo.ClrInfo, new DesktopRuntimeEnumerator(), Lifetime);
                // The virtual process is set on the session first, and InitDumpDebugSession then
                // receives this session and the dump's symbols.
                SetICorDebugProcess(virtualProcess);
                virtualProcess.InitDumpDebugSession(this, startInfo.Symbols);
            }
            catch (Exception e)
            {
                Logger.Error(e,"Failed to process dump file");
                throw new DebuggerStartupException(e.Message, e, false);
            }
        }

        /// <summary>
        /// Only a ClrProcessInfo supplies a preferred runtime. Every other ProcessInfo passes null,
        /// which leaves the choice to the overload below.
        /// </summary>
        protected override void OnAttachToProcess(ProcessInfo processInfo)
        {
            if (!processInfo.Id.HasValue)
            {
                throw new ArgumentException("Process id cannot");
            }

            string runtime = null;
            if (processInfo is ClrProcessInfo clrProcessInfo)
            {
                runtime = clrProcessInfo.Runtime;
            }
            
            OnAttachToProcess(processInfo.Id.Value, runtime);
        }

        /// <summary>
        /// Chooses among the runtimes loaded in the target. The preferred version is kept only if
        /// it is one of them; otherwise the last reported version is used. For example, a preferred
        /// version the process has not loaded is replaced by the last entry of runtimeVersions. An
        /// empty list aborts with a startup exception before any ICorDebug is created.
        /// </summary>
        protected void OnAttachToProcess(long procId, [CanBeNull] string predefinedRuntimeVersion)
        {
            AssertMTA();

            var runtimeVersions = CorDebugFactory.GetProcessLoadedRuntimeVersions((uint) procId, out _);

            if (!runtimeVersions.Any())
            {
                throw new DebuggerStartupException($"Process {procId} doesn't have loaded .NET runtimes", false);
            }

            if (predefinedRuntimeVersion == null || !runtimeVersions.Contains(predefinedRuntimeVersion))
            {
                predefinedRuntimeVersion = runtimeVersions.Last();
            }

            SetICorDebug(CorDebugFactory.CreateFromDebuggeeVersion(predefinedRuntimeVersion));

            // Attaching relies on the ICorDebug that was set just above.
            CorDebugAttachPid((uint) procId);
        }
    }
}

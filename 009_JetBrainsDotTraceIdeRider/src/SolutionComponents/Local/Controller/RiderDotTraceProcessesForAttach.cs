/*
 * Serves two frontend requests for attaching the profiler to running local processes. The
 * process-list request returns the processes the local host reports as attachable, each turned
 * into an RdProfilingCore whose version field holds the runtime type and version joined by a
 * slash. The attach request lists the processes again and finds the requested pid. It then splits
 * that field back into type and version, builds an attach configuration and starts a session with
 * it. Both handlers share one local host, created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Argument;
using JetBrains.Profiler.Configuration.HostParameters;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.UiExtensions;
using JetBrains.Profiler.Windows;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.ProjectModel;
using JetBrains.Rd.Tasks;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Controller
{
  [SolutionComponent]
  public partial class RiderDotTraceProcessesForAttach
  {
    private readonly IProfileConfigurationManager myConfigurationManager;
    private readonly ILogger myLogger = Logger.GetLogger<RiderDotTraceProcessesForAttach>();

    public RiderDotTraceProcessesForAttach(Lifetime lifetime, RiderDotTraceHost host, IHostManager hostManager,
      RiderSessionLauncher sessionLauncher, IProfileConfigurationManager configurationManager)
    {
      myConfigurationManager = configurationManager;
      // The host is created only when a request first needs it, and the Lazy then hands that same
      // host to both handlers.
      var localHost = new Lazy<IHost>(() =>
        HostUtil.CreateHost(new LocalHostParameters(), lifetime, hostManager));
      // Answers at once with an already completed task; a failure while listing yields an empty
      // list rather than a failed task.
      host.RdHost.UpdateProcessesListRequest.Set((_, __) =>
      {
        return RdTask<List<RdProfilingCore>>.Successful(GetActiveProcessesList(localHost.Value).ToList());
      });
      host.RdHost.AttachRequest.Advise(lifetime, request =>
      {
        myLogger.Info("AttachRequest: Value arrived " + request.Pid);
        ProfileConfiguration configuration = BuildAttachConfiguration(localHost.Value, request);
        // A null configuration means the pid was not in the fresh list, so the request ends
        // without starting a session.
        if (configuration != null)
          sessionLauncher.StartNewSession(configuration, host);
      });
    }

    private ProfileConfiguration BuildAttachConfiguration(IHost localHost, DotTraceAttachRequest request)
    {
      IEnumerable<RdProfilingCore> processes = GetActiveProcessesList(localHost);
      // The list is read anew, so a process that exited after the frontend showed it is not found.
      RdProfilingCore process = processes.FirstOrDefault(p => p.Pid == request.Pid);
      if (process == null)
        return null;
      // Undoes the join made in GetActiveProcessesList: a field of "T/4.0" splits into ["T",
      // "4.0"], and a runtime with no version leaves an empty second part.
      string[] typeAndVersion = process.Version.Split('/');
      RuntimeType runtimeType;
      Version runtimeVersion;
      DecodeClrType(typeAndVersion, out runtimeType, out runtimeVersion);
      var attachArgument = new AttachArgument
      {
        ProcessId = process.Pid,
        RuntimeType = runtimeType,
        RuntimeVersion = runtimeVersion,
        DisplayName = process.ProcessName
      };
      return myConfigurationManager.BuildProfileConfiguration(ConfigurationSource.Default,
        null, IdeProfilingConfiguration.Create(attachArgument));
    }

    private IEnumerable<RdProfilingCore> GetActiveProcessesList(IHost host)
    {
      if (host == null) throw new ArgumentNullException("host");
      try
      {
        IEnumerable<ProcessInfo> processesToAttach = host.GetProcessesToAttach();
        // Only the first runtime of each process is reported; a process with no runtimes makes
        // First throw, and the catch below then empties the whole list. The list is made here, so
        // what enumerating throws is caught too.
        return processesToAttach.SelectNotNull(p => new RdProfilingCore(p.GetPresentableName(),
          p.CommandLine, p.ProcessId, "", p.Runtimes.First().Type + "/" + p.Runtimes.First().Version?.ToString(),
          p.UserInfo?.Name ?? string.Empty)).ToList();
      }
      catch
      {
        return EmptyList<RdProfilingCore>.Instance;
      }
    }
  }
}

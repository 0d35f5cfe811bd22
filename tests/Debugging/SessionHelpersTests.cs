/*
 * Covers several session helpers. HeuristicPathResolver maps PDB paths by prefix or to the nearest
 * known path. ExternalCodeInfoProvider combines its own rules with custom providers. QueuedTasks
 * orders and pumps work on the debugger thread, and DebuggerDispatcher runs queued actions.
 * WithCustomNotificationsMode switches a session's notification mode around an action and restores
 * it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autofac;
using Debugger.Common.PathResolution;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Client;
using Tests.DebuggerCommon;
using Threading;
using Xunit;

namespace Tests.Debugging
{
  public class SessionHelpersTests
  {
    [Fact]
    public void APdbPathResolvesByThePrefixMapElseToTheNearestPathWithTheSameShortName()
    {
      using var lifetime = new LifetimeDefinition();
      // The resolver comes from the same kind of container a debugger session builds.
      var resolver = DebuggerShell.Create(lifetime.Lifetime).Resolve<HeuristicPathResolver>();
      var urls = new PathResolutionManager();
      var changes = 0;
      resolver.Changed.Advise(lifetime.Lifetime, _ => changes++);

      // The two paths share App/Program.cs, which leaves the prefix "/build/agent/src" mapped to
      // "/home/me/work". Adding the mapping raises Changed once.
      resolver.AddSymbolToUserPathMapping("/build/agent/src/App/Program.cs", "/home/me/work/App/Program.cs");
      Assert.Equal(1, changes);
      // Any other file under the mapped prefix is moved the same way.
      Assert.Equal("/home/me/work/Lib/Util.cs", resolver.TryResolve(urls.CreateSymbolUrl("/build/agent/src/Lib/Util.cs")));
      // A path outside the mapped prefix does not resolve.
      Assert.Null(resolver.TryResolve(urls.CreateSymbolUrl("/other/Lib/Util.cs")));

      resolver.AddDocumentInfos(new[] {urls.CreateSymbolUrl("/a/x/Foo.cs"), urls.CreateSymbolUrl("/b/y/z/Foo.cs")});
      // Both known paths end in Foo.cs. "/b/y/z/Foo.cs" also shares y/z with the query, so it is
      // chosen. No known path has the name Bar.cs, so that query gives null.
      Assert.Equal("/b/y/z/Foo.cs", resolver.GetNearestPath("/q/y/z/Foo.cs"));
      Assert.Null(resolver.GetNearestPath("/q/y/z/Bar.cs"));

      var target = Target.Compile();
      resolver.AddDirectory(FileSystemPath.Parse(Path.GetDirectoryName(target)));
      // Once the target's folder is added, the test expects the Worker.cs path in that folder for
      // any other Worker.cs.
      Assert.Equal(Path.Combine(Path.GetDirectoryName(target), "Worker.cs"), resolver.GetNearestPath("/elsewhere/Worker.cs"));
    }

    /// <summary>
    /// JustMyCode defaults to true, and AssemblyInfo is null when no assembly name is set.
    /// </summary>
    private class Code
    {
      public bool JustMyCode { get; init; } = true;
      public string Assembly { get; init; }
      public AssemblyNameInfo AssemblyInfo => Assembly == null ? null : AssemblyNameInfo.Create(Assembly);
    }

    private class Frame : Code
    {
    }

    private class TypeOf : Code
    {
    }

    /// <summary>
    /// Routes the provider's hooks to the stub frames and types.
    /// </summary>
    private class FrameInfoProvider : ExternalCodeInfoProvider<Frame, TypeOf>
    {
      public FrameInfoProvider(IEnumerable<ICustomExternalCodeInfoProvider> providers) : base(providers, Logger.GetLogger(typeof(FrameInfoProvider)))
      {
      }

      protected override bool IsJustMyCode(Frame frame) => frame.JustMyCode;
      protected override AssemblyNameInfo GetAssemblyInfo(Frame frame) => frame.AssemblyInfo;
      protected override bool IsJustMyCode(TypeOf type) => type.JustMyCode;
      protected override AssemblyNameInfo GetAssemblyInfo(TypeOf type) => type.AssemblyInfo;
    }

    /// <summary>
    /// Decides by assembly name alone, with a fixed priority.
    /// </summary>
    private class ByName : ICustomExternalCodeInfoProvider
    {
      private readonly Func<string, ExternalCodeInfo> myRule;

      public ByName(int priority, Func<string, ExternalCodeInfo> rule)
      {
        Priority = priority;
        myRule = rule;
      }

      public int Priority { get; }
      public ExternalCodeInfo GetExternalCodeInfo(AssemblyNameInfo assemblyNameInfo) => myRule(assemblyNameInfo.Name);
    }

    [Fact]
    public void FramesAndTypesAreExternalOrUnsureByTheRulesAndTheProvidersInPriorityOrder()
    {
      // The priority 5 rule marks "Mine.Tests" as external, throws for "Broken" and is unsure
      // otherwise. The priority 0 rule marks System assemblies as external and all others as user
      // code.
      var provider = new FrameInfoProvider(new[]
      {
        new ByName(0, name => name.StartsWith("System") ? ExternalCodeInfo.ExternalCode : ExternalCodeInfo.UserCode),
        new ByName(5, name => name == "Broken" ? throw new InvalidOperationException() : name == "Mine.Tests" ? ExternalCodeInfo.ExternalCode : ExternalCodeInfo.Unsure)
      });

      // With nothing to inspect, a null frame is Unsure but a null type counts as external.
      Assert.Equal(ExternalCodeInfo.Unsure, provider.GetFrameInfo(null));
      Assert.Equal(ExternalCodeInfo.ExternalCode, provider.GetTypeInfo(null));
      // A frame outside Just My Code is external even though "Mine" alone would count as user
      // code.
      Assert.Equal(ExternalCodeInfo.ExternalCode, provider.GetFrameInfo(new Frame {JustMyCode = false, Assembly = "Mine"}));
      // A type with no assembly name stays Unsure.
      Assert.Equal(ExternalCodeInfo.Unsure, provider.GetTypeInfo(new TypeOf()));
      // The priority 5 answer wins over priority 0's. For "Mine", priority 5 is unsure, so
      // priority 0's user code decides.
      Assert.Equal(ExternalCodeInfo.ExternalCode, provider.GetFrameInfo(new Frame {Assembly = "Mine.Tests"}));
      Assert.Equal(ExternalCodeInfo.UserCode, provider.GetFrameInfo(new Frame {Assembly = "Mine"}));
      // The exception thrown for "Broken" does not escape. The lower-priority provider answers
      // instead.
      Assert.Equal(ExternalCodeInfo.UserCode, provider.GetTypeInfo(new TypeOf {Assembly = "Broken"}));
      Assert.Equal(ExternalCodeInfo.ExternalCode, provider.GetTypeInfo(new TypeOf {Assembly = "System.Linq"}));
    }

    [Fact]
    public void QueuedTasksRunOnTheDebuggerThreadRuntimeEventsFirstAndPumpingStopsAtTheConditionOrTheTimeout()
    {
      using var lifetime = new LifetimeDefinition();
      var tasks = new QueuedTasks(lifetime.Lifetime, Logger.GetLogger(typeof(QueuedTasks)));
      var order = new List<string>();
      var threads = new HashSet<int>();
      // Queues from another thread, so nothing runs at once. The task type 0 is neither a user
      // request nor a runtime event, and the test expects it not to run among the three.
      var other = new Thread(() =>
      {
        tasks.QueueUserRequestToMainThread("first request", () => order.Add("request 1"));
        tasks.QueueUserRequestToMainThread("second request", () => order.Add("request 2"));
        tasks.InvokeOrQueue("event", () => order.Add("event"), QueuedDebuggerTaskType.RuntimeEvent);
        tasks.InvokeOrQueue("neither", () => order.Add("dropped"), 0);
      });
      other.Start();
      other.Join();
      // Queued on the test thread. The pump below runs it on that same thread.
      tasks.QueueUserRequestToMainThread("thread", () => threads.Add(Environment.CurrentManagedThreadId));

      Assert.True(tasks.PumpQueueUntil(() => order.Count == 3 && threads.Count == 1, TimeSpan.FromSeconds(5), QueuedDebuggerTaskType.Default));
      // The runtime event runs first, even though it was queued after both user requests.
      Assert.Equal(new[] {"event", "request 1", "request 2"}, order);
      Assert.Equal(Environment.CurrentManagedThreadId, Assert.Single(threads));
      // With nothing left to run, pumping gives up at the timeout and returns false.
      Assert.False(tasks.PumpQueueUntil(() => false, TimeSpan.FromMilliseconds(50), QueuedDebuggerTaskType.UserRequest));

      tasks.InvokeOrQueue("on the debugger thread", () => order.Add("at once"), QueuedDebuggerTaskType.UserRequest);
      // No pump runs between queueing and this check, so the action ran straight away on the
      // calling thread.
      Assert.Equal("at once", order[^1]);

      var dispatcher = new DebuggerDispatcher(lifetime.Lifetime, tasks);
      dispatcher.Queue(() => order.Add("dispatched"));
      // Terminating the lifetime makes Run return after the earlier action has executed.
      dispatcher.Queue(lifetime.Terminate);
      dispatcher.Run();
      Assert.Equal("dispatched", order[^1]);
    }

    /// <summary>
    /// Records the last value passed to SetEnableCustomNotification.
    /// </summary>
    private class Session : IDebuggerSession
    {
      public bool IsCustomNotificationEnabled { get; private set; }
      public Mono.Debugging.Client.DebuggerOptions.IEvaluationOptions EvaluationOptions => null;
      public void SetEnableCustomNotification(bool enabled) => IsCustomNotificationEnabled = enabled;
    }

    [Fact]
    public void CustomNotificationsAreSwitchedForTheActionAndTheModeBeforeItRestored()
    {
      var session = new Session();
      // The mode is on while the action runs and back off afterwards.
      Assert.True(session.WithCustomNotificationsMode(true, () => session.IsCustomNotificationEnabled));
      Assert.False(session.IsCustomNotificationEnabled);

      session.SetEnableCustomNotification(true);
      // The exception propagates, and the mode that was on before the call is left on.
      Assert.Throws<InvalidOperationException>(() => session.WithCustomNotificationsMode<int>(true, () => throw new InvalidOperationException()));
      Assert.True(session.IsCustomNotificationEnabled);
    }
  }
}

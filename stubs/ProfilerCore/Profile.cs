// Stand-in for the profiler core's host connections and profiled cores (JetBrains.Profiler.Profile)
using System;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;

namespace JetBrains.Profiler.Profile
{
  public enum MeasureCoreHostProfileStates
  {
    INACTIVE,
    RUNNING,
    PAUSED,
    COMPLETED,
    NO_RETURN_TO_MANAGED,
    DISCONNECTED
  }

  public enum StartProgressFinish
  {
    Start,
    Progress,
    Finish
  }

  public class OperationEventArgs
  {
    public OperationEventArgs(StartProgressFinish action, double progress = 0)
    {
      Action = action;
      Progress = progress;
    }

    public StartProgressFinish Action { get; }
    public double Progress { get; }
  }

  public interface ICoreHostProfile
  {
    CoreIdentity CoreIdentity { get; }
    ProfileeProcessInfo ProfileeProcessInfo { get; }
    ISignal<OperationEventArgs> Operation { get; }
  }

  public interface IMeasureCoreHostProfile : ICoreHostProfile
  {
    IProperty<MeasureCoreHostProfileStates> MeasureState { get; }
  }

  public class MeasureCoreHostProfile : IMeasureCoreHostProfile
  {
    public MeasureCoreHostProfile(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo)
    {
      CoreIdentity = coreIdentity;
      ProfileeProcessInfo = profileeProcessInfo;
      Operation = new Signal<OperationEventArgs>("MeasureCoreHostProfile.Operation");
      MeasureState = new Property<MeasureCoreHostProfileStates>(Lifetime.Eternal, "MeasureCoreHostProfile.MeasureState", MeasureCoreHostProfileStates.INACTIVE);
    }

    public CoreIdentity CoreIdentity { get; }
    public ProfileeProcessInfo ProfileeProcessInfo { get; }
    public ISignal<OperationEventArgs> Operation { get; }
    public IProperty<MeasureCoreHostProfileStates> MeasureState { get; }
  }

  public interface IHostProfileSubscription
  {
    ICollectionEvents<ICoreHostProfile> Connections { get; }
  }

  public class HostProfileSubscription : IHostProfileSubscription
  {
    public HostProfileSubscription(Lifetime lifetime)
    {
      Connections = new ListEvents<ICoreHostProfile>(lifetime, "HostProfileSubscription.Connections");
    }

    public ICollectionEvents<ICoreHostProfile> Connections { get; }
  }

  public class MessageInfo
  {
    public MessageInfo(int hResult, string message)
    {
      HResult = hResult;
      Message = message;
    }

    public int HResult { get; }
    public string Message { get; set; }
  }

  public interface IHostUI
  {
    bool ShowYesNo(string id, string message, bool defaultButton);
  }
}

namespace JetBrains.Profiler.Identities
{
  public class CoreIdentity
  {
    public CoreIdentity(Guid processGuid, Guid coreGuid)
    {
      ProcessGuid = processGuid;
      CoreGuid = coreGuid;
    }

    public Guid ProcessGuid { get; }
    public Guid CoreGuid { get; }
  }
}

// Stand-in for the IDE platform's per-user settings folders (JetBrains.Application.Environment.Components)
using JetBrains.Application.BuildScript;
using JetBrains.Util;

namespace JetBrains.Application.Environment.Components
{
  public enum HostFolderLifetime
  {
    PersistentUserSettings
  }

  public interface IAnyProductSettingsLocation
  {
    FileSystemPath GetSettingsPath(HostFolderLifetime lifetime, ApplicationHostDetails details);
  }

  public class AnyProductSettingsLocation : IAnyProductSettingsLocation
  {
    private readonly FileSystemPath myRoot;

    public AnyProductSettingsLocation(FileSystemPath root)
    {
      myRoot = root;
    }

    /// <summary>
    /// Ignores the host details, unlike the platform, whose settings path depends on them.
    /// </summary>
    public FileSystemPath GetSettingsPath(HostFolderLifetime lifetime, ApplicationHostDetails details) => myRoot.Combine(lifetime.ToString());
  }
}

namespace JetBrains.Application.BuildScript
{
  public enum ApplicationHostDetails
  {
    FULL_QUALIFIED
  }
}

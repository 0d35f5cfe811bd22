/*
 * Decides whether a directory grants write access by reading its Windows access rules. Off Windows
 * it always answers true.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Util
{
  public static class DirectoryUtil
  {
    public static bool HasWritePermissionOnDir(string path)
    {
      if (!PlatformUtil.IsRunningUnderWindows)
        return true;
      var writeAllow = false;
      var writeDeny = false;
      var accessControlList = new DirectorySecurity(path, AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
      // Explicit and inherited rules are both read, with identities given as SecurityIdentifier.
      var accessRules = accessControlList.GetAccessRules(true, true, typeof (SecurityIdentifier));
      if (accessRules == null)
        return false;
      foreach (FileSystemAccessRule rule in accessRules)
      {
        // A rule counts only if it includes every bit of FileSystemRights.Write, not just some of
        // them, and rules for any identity are counted alike.
        if ((FileSystemRights.Write & rule.FileSystemRights) == FileSystemRights.Write)
        {
          if (rule.AccessControlType == AccessControlType.Allow)
            writeAllow = true;
          else if (rule.AccessControlType == AccessControlType.Deny)
            writeDeny = true;
        }
      }
      // A single matching Deny overrides any number of Allows, and with no matching Allow the
      // result is false.
      return writeAllow && !writeDeny;
    }
  }
}

// Stand-in for the IDE platform's macOS imports (JetBrains.Interop.MacOsX): the memory regions of a process, read from libproc
using System.Runtime.InteropServices;

namespace JetBrains.Interop.MacOsX
{
  [StructLayout(LayoutKind.Sequential)]
  public struct proc_regioninfo
  {
    public uint pri_protection;
    public uint pri_max_protection;
    public uint pri_inheritance;
    public uint pri_flags;
    public ulong pri_offset;
    public uint pri_behavior;
    public uint pri_user_wired_count;
    public uint pri_user_tag;
    public uint pri_pages_resident;
    public uint pri_pages_shared_now_private;
    public uint pri_pages_swapped_out;
    public uint pri_pages_dirtied;
    public uint pri_ref_count;
    public uint pri_shadow_depth;
    public uint pri_share_mode;
    public uint pri_private_pages_resident;
    public uint pri_shared_pages_resident;
    public uint pri_obj_id;
    public uint pri_depth;
    public ulong pri_address;
    public ulong pri_size;
  }

  /// <summary>
  /// A vnode's information (kept as bytes) and its path, zero-terminated.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct vnode_info_path
  {
    public fixed byte vip_vi[152];
    public fixed byte vip_path[1024];
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct proc_regionwithpathinfo
  {
    public proc_regioninfo prp_prinfo;
    public vnode_info_path prp_vip;
  }

  public static class LibSystemKernelDylib
  {
    private const int PROC_PIDREGIONPATHINFO2 = 22;
    private const int EINVAL = 22;

    [DllImport("libproc", SetLastError = true)]
    private static extern unsafe int proc_pidinfo(int pid, int flavor, ulong arg, void* buffer, int bufferSize);

    public static class Helpers
    {
      /// <summary>
      /// The first file-backed region of the process at or after the address: 0, or the errno of the failure (EINVAL past the last
      /// region, and on systems other than macOS).
      /// </summary>
      public static unsafe int ProcPidRegionPathInfo2(int pid, ulong address, out proc_regionwithpathinfo info)
      {
        info = default;
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
          return EINVAL;
        fixed (proc_regionwithpathinfo* buffer = &info)
          return proc_pidinfo(pid, PROC_PIDREGIONPATHINFO2, address, buffer, sizeof(proc_regionwithpathinfo)) == sizeof(proc_regionwithpathinfo)
            ? 0
            : Marshal.GetLastPInvokeError() is var errno and not 0 ? errno : EINVAL;
      }
    }
  }
}

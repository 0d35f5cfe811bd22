// Stand-in for the IDE platform's Windows API imports (JetBrains.Interop.WinApi)
using System.Runtime.InteropServices;
using System.Text;

namespace JetBrains.Interop.WinApi
{
  public enum ProcessorArchitecture
  {
    X86,
    Amd64
  }

  public enum TokenAccess : uint
  {
    TOKEN_QUERY = 0x0008
  }

  public static unsafe class Kernel32Dll
  {
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern void* OpenProcess(uint dwDesiredAccess, int bInheritHandle, uint dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern int CloseHandle(void* hObject);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern int IsWow64Process(void* hProcess, int* wow64Process);
  }

  public static unsafe class PsApiDll
  {
    [DllImport("psapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetModuleFileNameExW(void* hProcess, void* hModule, StringBuilder lpFilename, int nSize);
  }

  public static unsafe class Advapi32Dll
  {
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int OpenProcessToken(void* processHandle, uint desiredAccess, void** tokenHandle);
  }

  public static unsafe class ProcessUtil
  {
    public static bool Is64BitProcess(void* processHandle)
    {
      int wow64;
      if (Kernel32Dll.IsWow64Process(processHandle, &wow64) == 0)
        throw new System.ComponentModel.Win32Exception();
      return wow64 == 0 && System.Environment.Is64BitOperatingSystem;
    }
  }
}

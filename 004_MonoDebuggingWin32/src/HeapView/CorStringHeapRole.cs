/*
 * Reads a .NET string straight out of debuggee memory for a heap view value. The runtime's array
 * layout for the string's type id gives the byte offsets of the character count and of the first
 * character, relative to the object's exact address. Length reads a 4-byte count there; GetString
 * and GetSubstring read two-byte chars for the whole string or for a range.
 */
using System;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.UI.Interop;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Win32.TypeSystem;

namespace Mono.Debugging.Win32.HeapView
{
  public class CorStringHeapRole : CorHeapRoleBase, IStringValueRole<ICorValue>
  {
    /// <summary>
    /// Type id handed to GetArrayLayout; the layout is queried again on every read instead of being
    /// stored.
    /// </summary>
    readonly JetBrains.Debugger.CorApi.ComInterop.COR_TYPEID myTypeId;

    public CorStringHeapRole(CorReifiedType reifiedType, JetBrains.Debugger.CorApi.ComInterop.COR_TYPEID typeId, CorHeapValueReferenceBase valueReference,
                             JetBrains.Debugger.CorApi.ComInterop.ICorDebugProcess5 corDebugProcess,
                             IValueFetchOptions creationOptions)
      : base(reifiedType, valueReference, corDebugProcess, creationOptions)
    {
      myTypeId = typeId;
    }

    public string GetSubstring(int startOffset, int length)
    {
      return ReadString((startOffset, length));
    }

    public int Length => ReadLength();

    public string GetString() => ReadString();

    unsafe int ReadLength()
    {
      JetBrains.Debugger.CorApi.ComInterop.COR_ARRAY_LAYOUT layout;
      HResultsEx.AssertSucceeded(CorDebugProcess.GetArrayLayout(myTypeId, out layout), "GetArrayLayout fail");

      var valueAddress = HeapReference.ExactValueAddress;
      // countOffset is the byte distance of the length field from the object's exact address.
      var lengthAddress = valueAddress + layout.countOffset;
      uint result = 0;
      HResultsEx.AssertSucceeded(CorDebugProcess.QIStrong<JetBrains.Debugger.CorApi.ComInterop.ICorDebugProcess>().ReadMemory(lengthAddress, 4, new IntPtr(&result), out _), "ReadMemory");
      return (int) result;
    }

    unsafe string ReadString((int startOffset, int length)? range = null)
    {
      var debugProcess = CorDebugProcess.QIStrong<JetBrains.Debugger.CorApi.ComInterop.ICorDebugProcess>();
      JetBrains.Debugger.CorApi.ComInterop.COR_ARRAY_LAYOUT layout;
      HResultsEx.AssertSucceeded(CorDebugProcess.GetArrayLayout(myTypeId, out layout), "GetArrayLayout fail");


      var valueAddress = HeapReference.ExactValueAddress;
      var stringStart = valueAddress + layout.firstElementOffset;
      // Reading Length performs its own GetArrayLayout call and memory read.
      var stringLength = Length;

      var startOffset = range?.startOffset ?? 0;
      // Without a range the read starts at char 0 and covers the full length.
      var length = range?.length ?? stringLength;

      // Example: for a 5-char string, start 3 with length 3 ends at 6, which is more than 5, so it
      // throws.
      if (startOffset + length > stringLength)
      {
        throw new InvalidOperationException($"The range [{startOffset}, {startOffset + length}) doesn't lie within the string");
      }

      var chars = new char[length];
      fixed (char* p = chars)
      {
        // Offsets and counts are in chars, so both are doubled into bytes; start 3 with length 2
        // reads 4 bytes from stringStart + 6.
        HResultsEx.AssertSucceeded(debugProcess.ReadMemory(stringStart + (ulong)(startOffset * 2), length * 2, (IntPtr)p, out _), "ReadMemory failed");
      }

      return new string(chars);
    }
  }
}

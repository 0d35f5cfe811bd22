/*
 * Holds the VK_F4 value as an IntPtr for IntPtr-typed parameters.
 */
using System;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External;

public static class DesignerNativeCalls
{
  public static IntPtr VK_F4 = new(0x73);
}

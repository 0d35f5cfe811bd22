// Stand-in for the IDE platform's thread apartment check (JetBrains.Util.Concurrency.JetThreadApartment)
using System;
using System.Threading;

namespace JetBrains.Util.Concurrency
{
  public static class JetThreadApartment
  {
    public static void STAThread()
    {
      var thread = System.Threading.Thread.CurrentThread;
      if (thread.GetApartmentState() != ApartmentState.STA && !thread.TrySetApartmentState(ApartmentState.STA))
        throw new InvalidOperationException("The thread must be a single-threaded apartment.");
    }
  }
}

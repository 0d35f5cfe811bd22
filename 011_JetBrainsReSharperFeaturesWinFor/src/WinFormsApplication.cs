/*
 * Scheduler that runs queued actions on the Windows Forms message loop through a synchronization
 * context.
 */
using System.Threading;
using System.Windows.Forms;
using JetBrains.Collections.Viewable;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External;

public class WinFormsApplication : IScheduler
{
  private readonly WindowsFormsSynchronizationContext myWindowsFormsSynchronizationContext;

  public WinFormsApplication()
  {
    myWindowsFormsSynchronizationContext = new WindowsFormsSynchronizationContext();
    // Installs the context on the constructing thread, which should be the thread that later calls
    // Run.
    SynchronizationContext.SetSynchronizationContext(myWindowsFormsSynchronizationContext);
  }

  public void Queue(System.Action action)
  {
    // Post returns at once, and the action runs when Run's message loop processes it.
    myWindowsFormsSynchronizationContext.Post(_ => action(), null);
  }


  public bool IsActive { get; } = true;
  public bool OutOfOrderExecution { get; } = false;

  public void Run()
  {
    Application.Run();
  }
}

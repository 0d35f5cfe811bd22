/*
 * Command-line entry point that runs the designer endpoint inside a separate AppDomain, whose
 * cache path is a fresh temporary directory. It reads a path and an optional property, then calls
 * Start on the endpoint. Afterwards it unloads the domain and deletes the directory, printing any
 * cleanup failure without rethrowing it. Returns 1 on bad arguments or a failed Start, otherwise
 * 0.
 */
using System;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External;

public static class EntryPoint
{
  [STAThread]
  public static int Main()
  {
    JetThreadApartment.STAThread();

    var args = Environment.GetCommandLineArgs();
    // args[0] is the executable itself, so 2 or 3 entries mean one or two user arguments.
    if (args.Length < 2 || args.Length > 3)
    {
      Console.WriteLine("wrong args count");
      return 1;
    }

    var path = args[1];
    var property = string.Empty;
    if (args.Length > 2)
      property = args[2];

    var tempDir = FileSystemDefinition.CreateTemporaryDirectory(CompanySpecificFolderLocations.TempFolder, "WinFormsDesigner");
    var newSetup = AppDomain.CurrentDomain.SetupInformation;
    newSetup.CachePath = tempDir.FullPath;
    newSetup.ApplicationName = "Rider external WinForm designer";

    var newDomain = AppDomain.CreateDomain("WINFORMS DESIGNER", null, newSetup);

    var endpoint =
      newDomain.CreateInstanceAndUnwrap(typeof(WinFormsDesignerEndPoint).Assembly.FullName,
        typeof(WinFormsDesignerEndPoint).FullName) as WinFormsDesignerEndPoint;
    if (endpoint == null)
      return 1;

    var exitCode = 0;
    try
    {
      endpoint.Start(path, property);
    }
    catch (Exception e)
    {
      Console.WriteLine(e);
      exitCode = 1;
    }

    try
    {
      AppDomain.Unload(newDomain);
    }
    catch (Exception e)
    {
      Console.WriteLine(e);
    }

    try
    {
      tempDir.Delete();
    }
    catch (Exception e)
    {
      Console.WriteLine(e);
    }

    return exitCode;
  }
}

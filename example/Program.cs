// The example host does AutoCAD's part for the plug-in and no more. It opens the drawing named on
// its command line and loads the plug-in as AutoCAD does, then reads typed lines: a command name
// runs the command of that name, "(NAME)" calls that LISP function and prints what it returns. At
// the end of input it unloads the plug-in and saves the drawing.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GARNOTRO.Soundings.SurfaceInterpretation.Example
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length != 1)
      {
        Console.Error.WriteLine("Usage: mono Example.exe <drawing>");
        return 2;
      }
      var doc = AcadApp.DocumentManager.Open(args[0]);
      var plugin = new Commands();
      plugin.Initialize();
      while (true)
      {
        Console.Write("\nCommand: ");
        var line = Console.In.ReadLine();
        if (line == null)
          break;
        line = line.Trim();
        var lisp = line.StartsWith("(") && line.EndsWith(")");
        var name = lisp ? line.Trim('(', ')').Trim() : line;
        Func<MethodInfo, string> globalName = m => lisp
          ? m.GetCustomAttribute<LispFunctionAttribute>()?.GlobalName
          : m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName;
        var method = typeof(Commands).GetMethods().FirstOrDefault(m => string.Equals(globalName(m), name, StringComparison.OrdinalIgnoreCase));
        if (method == null)
        {
          if (line.Length > 0)
            Console.Write("Unknown command \"" + line + "\".");
          continue;
        }
        var result = method.Invoke(plugin, lisp ? new object[] { null } : null);
        if (lisp)
          Console.Write(result);
      }
      plugin.Terminate();
      doc.Database.SaveAs(args[0], DwgVersion.Current);
      return 0;
    }
  }
}

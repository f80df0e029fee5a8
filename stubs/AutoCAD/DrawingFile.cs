// Stands in for AutoCAD's drawing file, which can't be had here: the stand-in's own plain text
// format, one record a line.
//   LAYER <name> <colour index>            a layer
//   <type> <layer> <x,y,z> [<x,y,z> ...]   an entity of a DXF type (POINT, CIRCLE, LINE, LWPOLYLINE,
//                                          3DFACE) with its vertices
//   XDATA <code> <value>                   an XData value of the entity before it: codes 1010-1013
//                                          hold a point x,y,z, 1040-1042 a real, 1070 and 1071 an
//                                          integer, the others text
// A line that starts with # is a comment.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
  internal static class DrawingFile
  {
    internal static Database Read(string fileName)
    {
      var db = new Database { Filename = Path.GetFullPath(fileName) };
      Entity entity = null;
      foreach (var line in File.ReadAllLines(fileName).Select(l => l.Trim()))
      {
        var words = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || line.StartsWith("#"))
          continue;
        if (words[0] == "LAYER")
          db.AddLayer(words[1], short.Parse(words[2]));
        else if (words[0] == "XDATA")
          entity.XData.Add(new TypedValue(int.Parse(words[1]), ReadValue(int.Parse(words[1]), line.Substring(line.IndexOf(' ', 6) + 1))));
        else
        {
          entity = Entity.Create(words[0]);
          entity.Layer = words[1];
          entity.Vertices.AddRange(words.Skip(2).Select(w => Point3d.Parse(w).Value));
          db.ModelSpace.AppendEntity(entity);
        }
      }
      return db;
    }

    private static object ReadValue(int code, string text)
    {
      if (code >= 1010 && code <= 1013)
        return Point3d.Parse(text).Value;
      if (code >= 1040 && code <= 1042)
        return double.Parse(text, CultureInfo.InvariantCulture);
      if (code == 1070)
        return short.Parse(text);
      if (code == 1071)
        return int.Parse(text);
      return text;
    }

    internal static void Write(Database db, string fileName)
    {
      var lines = new List<string> { "# A drawing of the AutoCAD stand-in (stubs/AutoCAD)" };
      lines.AddRange(db.Layers.Select(l => "LAYER " + l.Name + " " + l.Color.ColorIndex));
      foreach (var entity in db.Entities)
      {
        lines.Add(string.Join(" ", new[] { entity.DxfName, entity.Layer }.Concat(entity.Vertices.Select(v => v.ToString()))));
        lines.AddRange(entity.XData.Select(v => "XDATA " + v.TypeCode + " " + (v.Value is double ? ((double)v.Value).ToString("R", CultureInfo.InvariantCulture) : System.Convert.ToString(v.Value, CultureInfo.InvariantCulture))));
      }
      File.WriteAllLines(fileName, lines);
    }
  }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using NetTopologySuite.Geometries;
using NetTopologySuite.Triangulate;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GARNOTRO.Soundings.SurfaceInterpretation
{
  /// <summary>
  /// A soil-layer surface is a layer name. Its points are point entities on LayerName at map
  /// coordinates with the elevation as Z. Its triangles and profile lines stand on layers whose
  /// names start with LayerName, so LayerName + "*" reaches all of them.
  /// </summary>
  public class Surface
  {
    /// <summary>
    /// The surfaces offered by Select. Each name is six characters long, because ERASE_POINTS cuts
    /// a picked entity's layer to six characters before adding the wildcard.
    /// </summary>
    private static readonly string[] surfaceNames_ = { "KALLIO", "MOREEN", "KITKAM", "KOHEES" };

    public Surface(string layerName)
    {
      LayerName = layerName;
    }

    public string LayerName { get; private set; }

    private string TriangleLayerName { get { return LayerName + "_KOLMIOT"; } }

    private string ProfileLayerName { get { return LayerName + "_PROFIILI"; } }

    /// <summary>
    /// Enter takes the preselected surface when it is on the list. Cancel gives null.
    /// </summary>
    public static Surface Select(string preselectedName)
    {
      var opts = new PromptKeywordOptions("\nValitse maalajipinta ");
      opts.Keywords.AddRange(surfaceNames_);
      if (surfaceNames_.Contains(preselectedName))
        opts.Keywords.Default = preselectedName;
      opts.AllowNone = true;
      var res = AcadApp.DocumentManager.MdiActiveDocument.Editor.GetKeywords(opts);
      if (res.Status != PromptStatus.OK)
        return null;
      return new Surface(res.StringResult);
    }

    private static ObjectId[] SelectIds(clsTransaction tr, params TypedValue[] filter)
    {
      var res = tr.Document.Editor.SelectAll(new SelectionFilter(filter));
      return res.Status == PromptStatus.OK ? res.Value.GetObjectIds() : new ObjectId[0];
    }

    /// <summary>
    /// Erases every model-space entity on the layer. A name ending in * is a prefix.
    /// </summary>
    public static void EraseLayer(clsTransaction tr, string layerName)
    {
      foreach (var id in SelectIds(tr, new TypedValue(8, layerName)))
        tr.GetObject(id, OpenMode.ForWrite).Erase();
    }

    private static ObjectId GetLayerId(clsTransaction tr, string layerName, short colorIndex)
    {
      return tr.getLayerByName(layerName, Color.FromColorIndex(ColorMethod.ByAci, colorIndex), true).Id;
    }

    internal List<Point3d> GetPoints(clsTransaction tr)
    {
      return SelectIds(tr, new TypedValue(0, "POINT"), new TypedValue(8, LayerName))
        .Select(id => ((DBPoint)tr.GetObject(id)).Position).ToList();
    }

    internal void AddPoint(clsTransaction tr, Point3d mapPt)
    {
      var point = new DBPoint(mapPt);
      point.SetLayerId(GetLayerId(tr, LayerName, 1), true);
      tr.AddToModelSpace(point);
    }

    /// <summary>
    /// The previous triangles are erased and a Delaunay triangulation in plan of the points is
    /// drawn as 3D faces. The triangles are returned.
    /// </summary>
    public List<Point3d[]> Triangulate(clsTransaction tr)
    {
      EraseLayer(tr, TriangleLayerName);
      var triangles = new List<Point3d[]>();
      var points = GetPoints(tr);
      if (points.Count < 3)
      {
        tr.WriteMessage("\nPinnalla " + LayerName + " on alle kolme pistettä, kolmioita ei muodostettu.");
        return triangles;
      }
      var builder = new DelaunayTriangulationBuilder();
      builder.SetSites(points.Select(p => (Coordinate)new CoordinateZ(p.X, p.Y, p.Z)).ToArray());
      var layerId = GetLayerId(tr, TriangleLayerName, 3);
      foreach (var triangle in builder.GetTriangles(new GeometryFactory()).Geometries)
      {
        var c = triangle.Coordinates.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray();
        var face = new Face(c[0], c[1], c[2], c[2], true, true, true, true);
        face.SetLayerId(layerId, true);
        tr.AddToModelSpace(face);
        triangles.Add(c);
      }
      return triangles;
    }

    public void AddDiagramPoint(clsTransaction tr, Point3d pickedPoint, ObjectId diagramId, CrossSection cs)
    {
      var mapPt = cs.GetMapPoint(tr.GetObject(diagramId) as Entity, pickedPoint);
      if (mapPt.HasValue)
        AddPickedPoint(tr, mapPt.Value);
      else
        tr.WriteMessage("\nOsoitettu kohde ei ole kairausdiagrammi.");
    }

    public void AddCrossSectionPoint(clsTransaction tr, Point3d pt, double offset, CrossSection cs)
    {
      var mapPt = cs.GetMapPoint(offset, pt);
      if (mapPt.HasValue)
        AddPickedPoint(tr, mapPt.Value);
    }

    private void AddPickedPoint(clsTransaction tr, Point3d mapPt)
    {
      AddPoint(tr, mapPt);
      tr.WriteMessage(string.Format(CultureInfo.InvariantCulture, "\nPiste {0:0.00}, {1:0.00}, {2:0.00} lisätty pintaan {3}.",
        mapPt.X, mapPt.Y, mapPt.Z, LayerName));
    }

    /// <summary>
    /// Triangulates again and draws where the triangles meet the section's vertical plane as lines
    /// in the section, in place of the section's earlier profile lines. Other sections' profiles stay.
    /// </summary>
    public void GenerateProfile(clsTransaction tr, CrossSection cs)
    {
      var triangles = Triangulate(tr);
      foreach (var id in SelectIds(tr, new TypedValue(0, "LINE"), new TypedValue(8, ProfileLayerName)))
      {
        var line = (Line)tr.GetObject(id, OpenMode.ForWrite);
        if (cs.IsInside(new Point2d(line.StartPoint.X, line.StartPoint.Y)))
          line.Erase();
      }
      var layerId = GetLayerId(tr, ProfileLayerName, 4);
      foreach (var cut in triangles.Select(t => CutTriangle(cs, t)).Where(c => c != null))
      {
        var start = cs.GetDwgPoint(cut[0]);
        var end = cs.GetDwgPoint(cut[1]);
        if (!cs.IsInside(start) || !cs.IsInside(end))
          continue;
        var line = new Line(new Point3d(start.X, start.Y, 0), new Point3d(end.X, end.Y, 0));
        line.SetLayerId(layerId, true);
        tr.AddToModelSpace(line);
      }
    }

    /// <summary>
    /// The two section points where the triangle meets the section's vertical plane, or null when it
    /// does not cross it. A vertex whose offset is within a micrometre lies on the plane; an edge
    /// whose ends' offsets differ in sign crosses it.
    /// </summary>
    private static Point2d[] CutTriangle(CrossSection cs, Point3d[] triangle)
    {
      var offsets = new double[3];
      var csPts = new Point2d[3];
      for (var i = 0; i < 3; i++)
        csPts[i] = cs.GetCsPoint(triangle[i], out offsets[i]).Value;
      var cut = new List<Point2d>();
      for (var i = 0; i < 3; i++)
      {
        var j = (i + 1) % 3;
        if (Math.Abs(offsets[i]) < 1e-6)
          cut.Add(csPts[i]);
        else if (Math.Abs(offsets[j]) >= 1e-6 && Math.Sign(offsets[i]) != Math.Sign(offsets[j]))
        {
          var t = offsets[i] / (offsets[i] - offsets[j]);
          cut.Add(new Point2d(csPts[i].X + t * (csPts[j].X - csPts[i].X), csPts[i].Y + t * (csPts[j].Y - csPts[i].Y)));
        }
      }
      return cut.Count == 2 ? cut.ToArray() : null;
    }

    /// <summary>
    /// The surface's entities are written to LayerName.dwg in the drawing's folder.
    /// </summary>
    public void WriteToDwgFile(clsTransaction tr)
    {
      var ids = SelectIds(tr, new TypedValue(8, LayerName + "*"));
      if (ids.Length == 0)
      {
        tr.WriteMessage("\nTasoilla " + LayerName + "* ei ole kohteita.");
        return;
      }
      var path = Path.Combine(Path.GetDirectoryName(tr.Database.Filename), LayerName + ".dwg");
      using (var db = tr.Database.Wblock(new ObjectIdCollection(ids), Point3d.Origin))
        db.SaveAs(path, DwgVersion.Current);
      tr.WriteMessage("\nPinta " + LayerName + " kirjoitettu tiedostoon " + path);
    }
  }
}

using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Quadri;

namespace GARNOTRO.Soundings.SurfaceInterpretation
{
  /// <summary>
  /// The plug-in's link to the Quadri model: a surface is saved to and read from it as the points
  /// under the surface's name.
  /// </summary>
  public class Novapoint
  {
    private readonly clsTransaction tr_;

    private readonly QuadriModel model_ = new QuadriModel();

    public Novapoint(clsTransaction tr)
    {
      tr_ = tr;
    }

    /// <summary>
    /// A null surface, from a cancelled list, does nothing.
    /// </summary>
    public void WriteSurface(Surface surface)
    {
      if (surface == null)
        return;
      var points = surface.GetPoints(tr_);
      model_.WriteSurface(surface.LayerName, points.Select(p => new[] { p.X, p.Y, p.Z }));
      tr_.WriteMessage("\n" + points.Count + " pistettä talletettu Quadriin pinnalle " + surface.LayerName + ".");
    }

    /// <summary>
    /// The model's points replace the surface's points in the drawing, and the surface is
    /// triangulated. A surface that the model doesn't hold leaves the drawing as it was.
    /// </summary>
    public void ReadSurface(Surface surface)
    {
      var points = model_.ReadSurface(surface.LayerName);
      if (points == null)
      {
        tr_.WriteMessage("\nQuadrimallissa ei ole pintaa " + surface.LayerName + ".");
        return;
      }
      Surface.EraseLayer(tr_, surface.LayerName);
      foreach (var p in points)
        surface.AddPoint(tr_, new Point3d(p[0], p[1], p[2]));
      tr_.WriteMessage("\n" + points.Count + " pistettä luettu Quadrista pinnalle " + surface.LayerName + ".");
      surface.Triangulate(tr_);
    }
  }
}

/*
 * Reads a cross-section drawing's frame from the XData of its node circle and converts points
 * between the section drawing and map coordinates. SetFromNode must succeed first: it fills the
 * origin, edges, direction and station and sets isSet_, which GetCsPoint and GetMapPoint check.
 * GetCsPoint and GetMapPoint(double, Point3d) are inverses: distance along the section becomes a
 * map position rotated by the section direction, and drawing height above origin_ becomes
 * elevation. The frame from lowerLeftCorner_ to upperRightCorner_ serves hit tests, zooming and
 * keeping the view offset when moving between sections.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GARNOTRO.Soundings.SurfaceInterpretation
{
  public partial class CrossSection
  {   
    #region Collecting XData from node 

    public static string XDataAppName { get { return "VIDCVVR"; } }

    /// <summary>
    /// Values are AutoCAD DXF group codes of XData items.
    /// </summary>
    private enum XDValueType
    {
      String = 1000,   // string
      AppName = 1001,   // string
      ListBracket = 1002, // string
      Double = 1040,
      Integer = 1070, // Signed integer (int16)
    }

    /// <summary>
    /// Station in hundredths truncated to an int, e.g. 1234.567 gives 123456;
    /// CrossSectionCollection keys and sorts sections by it.
    /// </summary>
    public int CsKey { get { return (int)(Station * 100); } }

    public Point2d StartPt { get; private set; }

    public Point2d EndPt { get; private set; }

    public double Station { get; private set; }

    public string KMStation { get; private set; }

    public string AlignmentName { get; private set; }

    /// <summary>
    /// Drawing point whose X is section distance zero and whose Y is elevation zero; the node
    /// circle centre lies AR above it.
    /// </summary>
    private Point2d origin_;

    /// <summary>
    /// Map position of the section's zero point, from the XY item.
    /// </summary>
    private Point2d mapOriginPt_;

    /// <summary>
    /// Angle in radians that rotates section vectors onto the map.
    /// </summary>
    private double direction_;

    /// <summary>
    /// Frame edges as section distances from origin_.X, read from VR and OR.
    /// </summary>
    private double leftEdge_;

    private double rightEdge_;

    private Point2d lowerLeftCorner_;

    private Point2d upperRightCorner_;

    private bool isSet_;

    public bool SetFromNode(Autodesk.AutoCAD.DatabaseServices.Entity nodeEntity)
    {
      if (nodeEntity == null)
        return false;
      // XData for XDataAppName must be present and the node must be a Circle, whose centre fixes
      // origin_.
      var rb = nodeEntity.GetXDataForApplication(XDataAppName);
      if (rb == null)
        return false;
      var xdata = rb.AsArray();
      var circ = nodeEntity as Autodesk.AutoCAD.DatabaseServices.Circle;
      if (circ == null)
        return false; 

      // Items are read only inside lists nested at least two deep, as pairs of a string naming the
      // item and then its value; listDepth counts the { and } brackets.
      var listDepth = 0;
      string name = null;
      var itemsFound = 0;
      double arValue = 0;
      double yrValue = 0;
      foreach (var xd in xdata)
      {
        if (xd.TypeCode == (short)XDValueType.ListBracket)
        {
          if (xd.Value.ToString() == "{")
            listDepth++;
          else
            listDepth--;
        }
        else if (listDepth >= 2)
        {
          // A non-string item while no name is pending is skipped, so pairing resumes at the next
          // string.
          if (name == null)
          {
            if (xd.TypeCode == (short)XDValueType.String)
              name = xd.Value.ToString();
          }
          else
          {
            if ("LINJA" == name)
              AlignmentName = xd.Value.ToString();
            else if ("XY" == name)
            {
              var point = (Point3d)xd.Value;
              mapOriginPt_ = new Point2d(point.X, point.Y);
              itemsFound++;
            }
            else if ("AR" == name)
            {
              arValue = (double)xd.Value;
              // origin_ lies AR below the circle centre, so the centre sits at elevation AR in the
              // drawing.
              origin_ = new Point2d(circ.Center.X, circ.Center.Y - arValue);
              itemsFound++;
            }
            else if ("YR" == name)
            {
              yrValue = (double)xd.Value;
              itemsFound++;
            }
            else if ("VR" == name)
            {
              leftEdge_ = (double)xd.Value;
              itemsFound++;
            }
            else if ("OR" == name)
            {
              rightEdge_ = (double)xd.Value;
              itemsFound++;
            }
            else if ("SUUNTA" == name)
            {
              direction_ = (double)xd.Value;
              itemsFound++;
            }
            else if ("PAALU" == name)
            {
              Station = (double)xd.Value;
              itemsFound++;
            }
            else if ("KM-PAALU" == name)
            {
              KMStation = xd.Value.ToString();
              if (KMStation == "nil")
                KMStation = null;
            }
            // The pending name is cleared after any value, also for unknown names, so the next
            // string starts a new pair.
            name = null;
          }
        }
      }

      // The seven counted items are XY, AR, YR, VR, OR, SUUNTA and PAALU; LINJA and KM-PAALU are
      // optional.
      if (itemsFound < 7)
        return false;

      // AR and YR give the frame's bottom and top above origin_, e.g. origin_ (100, 50), VR -20,
      // OR 30, AR 5 and YR 15 give corners (80, 55) and (130, 65).
      lowerLeftCorner_ = origin_ + new Vector2d(leftEdge_, arValue);
      upperRightCorner_ = origin_ +  new Vector2d(rightEdge_, yrValue);
      // Set before the calls below because GetMapPoint returns null while isSet_ is false.
      isSet_ = true;

      // StartPt and EndPt are the map ends of the section line, taken at the left and right edge
      // at elevation zero.
      var start = GetMapPoint(0, new Point3d(origin_.X + leftEdge_, origin_.Y, 0));
      var end = GetMapPoint(0, new Point3d(origin_.X + rightEdge_, origin_.Y, 0));
      if(start.HasValue && end.HasValue)
      {
        StartPt = new Point2d(start.Value.X, start.Value.Y);
        EndPt = new Point2d(end.Value.X, end.Value.Y);
      }
      else
      {
        isSet_ = false;
        return false;
      }        

      return true;
    }

    #endregion 

    /// <summary>
    /// csPt.X is measured from the zero line, or from the left edge when zeroAtLeft is true; csPt.Y
    /// is height above origin_.
    /// </summary>
    internal Point2d GetDwgPoint(Point2d csPt, bool zeroAtLeft = false)
    {
      return new Point2d(origin_.X + (zeroAtLeft? leftEdge_ : 0) + csPt.X, origin_.Y + csPt.Y);
    }

    /// <summary>
    /// Returns (distance along the section, elevation) and sets offset to the distance across it.
    /// With direction_ 0, a map point at mapOriginPt_ + (2, -5) rotates to (2, -5), giving x 5 and
    /// offset 2; Z passes through as elevation. Gives null with offset 0 before SetFromNode
    /// succeeds or for a null point.
    /// </summary>
    public Point2d? GetCsPoint(Point3d? mapPt, out double offset)
    {
      offset = 0;
      if (!isSet_ || !mapPt.HasValue)
        return null;

      var pt = new Point2d(mapPt.Value.X, mapPt.Value.Y);
      var mapPtRel = pt - mapOriginPt_;
      var csPtRel = mapPtRel.RotateBy(-direction_);
      var x = -csPtRel.Y;
      offset = csPtRel.X;
      return new Point2d(x, mapPt.Value.Z);
    }

    /// <summary>
    /// The drawing distance from origin_.X is rotated by direction_ minus 90 degrees, then offset
    /// is added along direction_. With direction_ 0, pt.X 5 right of origin_ and offset 2 give
    /// mapOriginPt_ + (2, -5), the point traced in GetCsPoint. Offsets under 0.0001 in size are
    /// ignored.
    /// </summary>
    public Point3d? GetMapPoint(double offset, Point3d pt)
    {
      if (!isSet_)
        return null;

      var csVecX = new Vector2d(pt.X - origin_.X, 0);
      var mapPt = mapOriginPt_ + (csVecX.RotateBy(direction_- Math.PI*0.5));
      if(Math.Abs(offset) > .0001)
        mapPt += (new Vector2d(offset, 0)).RotateBy(direction_);
      return new Point3d(mapPt.X, mapPt.Y, pt.Y - origin_.Y);
    }

    /// <summary>
    /// Takes the map position from the entity's NpSoundings XData: after the first item, items
    /// alternate name and value. The value named Y becomes the point's X and the one named X its Y;
    /// the point is returned once both are known, with Z from pt's height above origin_, else null.
    /// </summary>
    public Point3d? GetMapPoint(Entity diagramEntity, Point3d pt)
    {
      if (diagramEntity == null)
        return null;
      var rb = diagramEntity.GetXDataForApplication("NpSoundings");
      if (rb == null)
        return null;
      var items = rb.AsArray();

      var valueNext = false;
      string name = null;
      double? y = null; double? x = null;
      foreach (var typedValue in items.Skip(1))
      {
        if(valueNext)
        {
          if (name == "X")
            x = (double)typedValue.Value;
          else if (name == "Y")
            y = (double)typedValue.Value;
          valueNext = false;
        }
        else
        {
          name = typedValue.Value.ToString();
          valueNext = true;          
        }
        if (y.HasValue && x.HasValue)
          return new Point3d(y.Value, x.Value, pt.Y - origin_.Y);
      }

      return null;
    }

    public bool IsInside(Point2d pt, double margin = 0)
    {
      // Strict test against the frame, widened on all sides by margin; points on the border count
      // as outside.
      return pt.X > lowerLeftCorner_.X - margin && pt.X < upperRightCorner_.X + margin
        && pt.Y > lowerLeftCorner_.Y - margin && pt.Y < upperRightCorner_.Y + margin;
    }

    public static ViewTableRecord GetCurrentCrossSectionView(clsTransaction tr)
    {
      return tr.Document.Editor.GetCurrentView();
    }

    /// <summary>
    /// Vector from the frame centre to the current view centre, so ZoomTo on another section can
    /// keep the same relative view.
    /// </summary>
    public Vector2d GetOffsetFromViewCenter(clsTransaction tr)
    {
      var vr = GetCurrentCrossSectionView(tr);   
      var csCenter = lowerLeftCorner_ + (upperRightCorner_ - lowerLeftCorner_) / 2;
      return vr.CenterPoint - csCenter;
    }

    public bool DrawToMap(clsTransaction tr)
    {
      var layerName = "POITUTMP";
      // Erasing the layer first leaves only the current section's line on the map.
      Surface.EraseLayer(tr, layerName);
      var csLineLayer = tr.getLayerByName(layerName, Color.FromColorIndex(ColorMethod.ByAci, 2), true);
      csLineLayer.UpgradeOpen();
      csLineLayer.Description = "Poikkileikkausviiva kartalla";

      var line = new Polyline(2);
      // Both vertices are inserted at index 0, so EndPt ends up as the first vertex.
      line.AddVertexAt(0, StartPt, 0, 0, 0);
      line.AddVertexAt(0, EndPt, 0, 0, 0);
      line.SetLayerId(csLineLayer.Id, true);
      if (ObjectId.Null == tr.AddToModelSpace(line))
        return false;
      tr.FlushGraphics();
      return true;
    }

    /// <summary>
    /// Centres the view on the frame plus offsetFromViewCenter, taking the frame centre from world
    /// into display coordinates with the inverse of the view's plane, target and twist transform.
    /// When onlyPan is false, or the view is taller than 200 units, the view is also resized to the
    /// frame plus margin.
    /// </summary>
    public void ZoomTo(clsTransaction tr, Vector2d offsetFromViewCenter, bool onlyPan = true, double margin = 0)
    {
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null)
        return;

      var vr = GetCurrentCrossSectionView(tr);
      var csCenter = (lowerLeftCorner_ + (upperRightCorner_ - lowerLeftCorner_) / 2);
      var target = new Point3d(csCenter.X, csCenter.Y, 0);

      if (vr.Height > 200)
        onlyPan = false;
      var matrix = Matrix3d.PlaneToWorld(vr.ViewDirection);
      matrix = matrix * Matrix3d.Displacement(vr.Target - Autodesk.AutoCAD.Geometry.Point3d.Origin);
      matrix = matrix * Matrix3d.Rotation(-vr.ViewTwist, vr.ViewDirection, vr.Target);
      matrix = matrix.Inverse();
      target = target.TransformBy(matrix);
      vr.CenterPoint = new Point2d(target.X, target.Y) + offsetFromViewCenter;
      if (!onlyPan)
      {
        vr.Height = upperRightCorner_.Y - lowerLeftCorner_.Y + margin;
        vr.Width = upperRightCorner_.X - lowerLeftCorner_.X + margin;
      }
      doc.Editor.SetCurrentView(vr);
    }
  }
}

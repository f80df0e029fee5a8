/*
 * Gathers every cross-section node in the active drawing into a dictionary sorted by CsKey, then
 * answers lookups by station, by drawing point or by stepping to a neighbour. Collect must run
 * first; the other methods only search what it stored. Stepping keeps the view's offset from the
 * section centre and redraws the section line on the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GARNOTRO.Soundings.SurfaceInterpretation
{
  public class CrossSectionCollection
  {
    /// <summary>
    /// Two sections with the same station to the hundredth share a key, and the one read later
    /// replaces the earlier; Collect adds without clearing.
    /// </summary>
    private SortedDictionary<int, CrossSection> crossSections_ = new SortedDictionary<int, CrossSection>();

    public bool Collect(Autodesk.AutoCAD.ApplicationServices.Document doc, clsTransaction tr)
    {
      if (doc == null)
        doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null)
        return false;
      var editor = doc.Editor;

      // Group code 1001 is the XData application name, so SelectAll finds only entities carrying
      // XDataAppName.
      var filter = new TypedValue(1001, CrossSection.XDataAppName);
      var selectionFilter = new SelectionFilter(new TypedValue[] { filter });
      var res = editor.SelectAll(selectionFilter);
      if (res.Status != PromptStatus.OK || res.Value.Count == 0)
        return false;
      foreach (var objId in res.Value.GetObjectIds())
      {
        var ent = (Entity)tr.GetObject(objId);
        if (ent == null)
          continue;
        var cs = new CrossSection();
        // Nodes that are not circles or lack the seven required items are skipped.
        if (cs.SetFromNode(ent))
          crossSections_[cs.CsKey] = cs;
      }
      if (crossSections_.Count == 0)
        return false;
      return true;
    }

    public enum QueryMode { This, Previous, Next };

    public CrossSection GetCrossSection(double? station = null, QueryMode queryMode = QueryMode.This)
    {
      CrossSection cs = null;
      // Because of <=, when two sections are equally close to the station the later one in key
      // order wins. Previous and Next take only the sections before or after the station, so they
      // give null at either end.
      var distance = 9999999.0;
      foreach (var kv in crossSections_)
      {
        // With no station, the lowest-keyed section is returned.
        if (!station.HasValue)
          return kv.Value;
        if ((queryMode == QueryMode.Previous && kv.Value.Station >= station.Value)
          || (queryMode == QueryMode.Next && kv.Value.Station <= station.Value))
          continue;
        var offset = Math.Abs(station.Value - kv.Value.Station);
        if (cs == null || offset <= distance)
        {
          cs = kv.Value;
          distance = offset;
        }
      }
      return cs;
    }

    public CrossSection GetCrossSectionInView(clsTransaction tr)
    {
      var vr = CrossSection.GetCurrentCrossSectionView(tr);
      // First section in key order whose frame contains the view's centre point; null when none
      // does.
      return GetCrossSection(vr.CenterPoint);
    }

    public CrossSection GetCrossSection(Autodesk.AutoCAD.Geometry.Point3d pt)
    {
      return GetCrossSection(new Autodesk.AutoCAD.Geometry.Point2d(pt.X, pt.Y)); 
    }

    public CrossSection GetCrossSection(Autodesk.AutoCAD.Geometry.Point2d pt)
    {
      foreach (var kv in crossSections_)
      {
        if (kv.Value.IsInside(pt))
          return kv.Value;
      }
      return null;
    }

    /// <summary>
    /// Returns null when cs is not in the collection. At the first or last key the index stays, so
    /// the same section is zoomed and redrawn; e.g. keys 100, 200, 300 with cs at 300 and
    /// isPrevious false stay on 300.
    /// </summary>
    internal CrossSection GetNextCrossSection(clsTransaction tr, CrossSection cs, bool isPrevious)
    {
      var keys = crossSections_.Keys.ToList();
      var idx = keys.IndexOf(cs.CsKey);
      if (idx < 0)
        return null;
      int endIdx = isPrevious ? 0 : (keys.Count - 1);
      if (idx != endIdx)
      {
        if (isPrevious)
          idx--;
        else
          idx++;
      }
      // Measured on the old section before the view moves.
      var offset = cs.GetOffsetFromViewCenter(tr);
      var newCs = crossSections_[keys[idx]];
      newCs.ZoomTo(tr, offset);
      newCs.DrawToMap(tr);
      return newCs;
    }
  }
}

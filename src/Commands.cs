/*
 * Registers AutoCAD commands and one LISP function for interpreting surfaces from cross sections
 * in the active drawing. Each command gets the active document, asks the user for a surface or an
 * entity, then does its work inside one clsTransaction that it commits at the end. CreatePoints
 * collects the cross-section nodes with CrossSectionCollection and shows one section on the map.
 * It then loops on prompts that add points to the chosen Surface or move between sections. The
 * chosen surface layer name and the last station are kept in fields on the instance and passed
 * back in as defaults on later runs.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GARNOTRO.Soundings.SurfaceInterpretation
{
  public class Commands : IExtensionApplication
  {
    #region IExtensionApplication members
    /// <summary>
    /// AutoCAD calls this when the assembly loads; it publishes the instance through the static
    /// Instance field and caches the document manager.
    /// </summary>
    public void Initialize()
    {
      Instance = this;
      documentCollection_ = AcadApp.DocumentManager;
    }

    public void Terminate()
    { }
    #endregion

    public static Commands Instance;
    private DocumentCollection documentCollection_;
    /// <summary>
    /// Station of the section shown when CreatePoints last ended; while it is null, GetCrossSection
    /// falls back to the lowest-keyed section.
    /// </summary>
    private double? previousStation_;
    /// <summary>
    /// Layer name of the surface last chosen by CreatePoints or ReadLayer, handed to Surface.Select
    /// on later runs.
    /// </summary>
    private string previousSurfaceName_;

    [LispFunction("VNNP_GARNOTRO_SI_CHECK")]
    public object Check(Autodesk.AutoCAD.DatabaseServices.ResultBuffer rbArgs)
    {
      // Returns 1 whatever the arguments, so a LISP caller gets a non-nil result whenever this
      // assembly is loaded.
      return 1;
    }

    [CommandMethod("VNNP_GARNOTRO_SI_CREATE_POINTS")]
    public void CreatePoints()
    {
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null)
        return;
      var editor = doc.Editor;
      var surface = Surface.Select(previousSurfaceName_);
      if (surface == null)
        return;
      previousSurfaceName_ = surface.LayerName;

      using (var tr = new clsTransaction(doc))
      {
        var csCol = new CrossSectionCollection();
        if (csCol.Collect(doc, tr))
        {
          // Prefers the section whose frame contains the view centre; otherwise takes the section
          // nearest the previous run's station and zooms to fit its whole frame with no extra
          // offset.
          var cs = csCol.GetCrossSectionInView(tr);
          if (cs == null)
          {
            cs = csCol.GetCrossSection(previousStation_);
            cs.ZoomTo(tr, new Autodesk.AutoCAD.Geometry.Vector2d(0, 0), false);
          }
          if (cs != null)
          {
            // Draws the section line on the map and triangulates the surface before any point is
            // added.
            cs.DrawToMap(tr);
            surface.Triangulate(tr);
          }
          // The loop starts in diagram-point mode, where each pick is an entity; the Piste keyword
          // switches to picking a point in the section and Diagrammipiste switches back, so each
          // mode offers the keyword for the other.
          var datapointMode = true;
          while (true)
          {
            PromptResult pr = null;
            if (datapointMode)
            {
              var opts = new PromptEntityOptions("\nOsoita diagrammin piste tai ");
              opts.Keywords.Add("Edellinen");
              opts.Keywords.Add("Seuraava");
              opts.Keywords.Add("Piste");
              opts.Keywords.Add("Virkistä");
              var res = editor.GetEntity(opts);
              if (res.Status == PromptStatus.OK)
              {
                // A successful pick adds a point and prompts again; only keywords, cancel or Enter
                // reach the code after the branches.
                surface.AddDiagramPoint(tr, res.PickedPoint, res.ObjectId, cs);
                continue;
              }
              pr = res;
            }
            else
            {
              var opts = new PromptPointOptions("\nOsoita piste poikkileikkauksesta tai ");
              opts.Keywords.Add("Edellinen");
              opts.Keywords.Add("Seuraava");
              opts.Keywords.Add("Diagrammipiste");
              opts.Keywords.Add("Virkistä");
              // AllowNone lets Enter return PromptStatus.None, which is not Keyword, so the loop
              // ends.
              opts.AllowNone = true;
              var res = editor.GetPoint(opts);
              if (res.Status == PromptStatus.OK)
              {
                var ptOpts = new PromptDoubleOptions("\nEtäisyys edessä/takana m (negatiivinen jos takana) : ");
                ptOpts.DefaultValue = 0;
                ptOpts.AllowNone = true;
                // If the offset prompt does not return OK, pr below holds the point result, whose
                // status is OK rather than Keyword, so the loop ends as well.
                var offsetRes = editor.GetDouble(ptOpts);
                if (offsetRes.Status == PromptStatus.OK)
                {
                  surface.AddCrossSectionPoint(tr, res.Value, offsetRes.Value, cs);
                  continue;
                }
              }
              pr = res;
            }

            // Any result other than a keyword ends the loop; keywords step between sections,
            // switch mode or regenerate the profile.
            if (pr.Status != PromptStatus.Keyword)
              break;
            // Edellinen and Seuraava step to the neighbouring section in key order, keep the
            // view's offset from the section centre and redraw the map line; at either end the
            // current section comes back again.
            if (pr.StringResult == "Edellinen")
              cs = csCol.GetNextCrossSection(tr, cs, true);
            else if (pr.StringResult == "Seuraava")
              cs = csCol.GetNextCrossSection(tr, cs, false);
            else if (pr.StringResult == "Diagrammipiste")
              datapointMode = true; 
            else if (pr.StringResult == "Piste")
              datapointMode = false;
            else if (pr.StringResult == "Virkistä")
              surface.GenerateProfile(tr, cs);
          }
          // Remembered so the next run can reopen near this station when no section is under the
          // view.
          previousStation_ = cs.Station;
        }
        else
          editor.WriteMessage("Kuvasta ei löytynyt poikkileikkauksia.");
        // Commits also when no cross sections were found, after the message.
        tr.Commit();
      }
    }

    [CommandMethod("VNNP_GARNOTRO_SI_ERASE_POINTS")]
    public void ErasePoints()
    {
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null)
        return; 
      var editor = doc.Editor;

      // Enter or any other non-OK result falls back to choosing the surface from a list.
      var entOpts = new PromptEntityOptions("\nOsoita kohde maalajipinnasta joka poistetaan, <enter> = valitse listalta : ");
      var res = editor.GetEntity(entOpts);
      Surface surface = null;
      if (res.Status != PromptStatus.OK)
      {
        surface = Surface.Select(previousSurfaceName_);
        if (surface == null)
          return;
      }

      using (var tr = new clsTransaction(doc))
      {
        string layerName = null;
        // surface is null only when an entity was picked, so res.ObjectId is the picked object
        // here.
        if (surface == null)
        {
          var ent = tr.GetObject(res.ObjectId) as Autodesk.AutoCAD.DatabaseServices.Entity;
          layerName = ent.Layer;
          // Keeps the first six characters and adds a wildcard, e.g. layer "ABCDEF_1" gives
          // "ABCDEF*"; a name of five characters or fewer is used as it is, with no wildcard.
          if (layerName.Length > 5)
            layerName = layerName.Substring(0, 6) + "*";
        }
        else
          layerName = surface.LayerName + "*";
        Surface.EraseLayer(tr, layerName);
        tr.Commit();
      }
    }

    [CommandMethod("VNNP_GARNOTRO_SI_SAVE_LAYER_TO_QUADRI")]
    public void SaveLayer()
    {
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null)
        return;
      var editor = doc.Editor; 

      var entOpts = new PromptEntityOptions("\nOsoita kohde tasolta joka talletetaan ");
      var res = editor.GetEntity(entOpts);
      if (res.Status != PromptStatus.OK)
        return;

      using (var tr = new clsTransaction(doc))
      {
        var ent = tr.GetObject(res.ObjectId) as Autodesk.AutoCAD.DatabaseServices.Entity;
        if (ent != null)
        {
          // The surface is found by the picked entity's layer, and previousSurfaceName_ is left
          // unchanged.
          var surface = Surface.Select(ent.Layer);
          var np = new Novapoint(tr);
          np.WriteSurface(surface);
        }
        tr.Commit();
      }
    }

    [CommandMethod("VNNP_GARNOTRO_SI_READ_LAYER_FROM_QUADRI")]
    public void ReadLayer()
    {
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null)
        return;
      var surface = Surface.Select(previousSurfaceName_);
      if (surface == null)
        return;
      // Remembered, as in CreatePoints, as the default for later selections.
      previousSurfaceName_ = surface.LayerName;

      using (var tr = new clsTransaction(doc))
      {
        var np = new Novapoint(tr);
        np.ReadSurface(surface);
        tr.Commit();
      }
    }

    [CommandMethod("VNNP_GARNOTRO_SI_TRIANGULATE_LAYER")]
    public void TriangulateLayer()
    {
      var doc = AcadApp.DocumentManager.MdiActiveDocument; 
      if (doc == null)
        return; 
      var editor = doc.Editor;

      var entOpts = new PromptEntityOptions("\nOsoita kohde tasolta joka kolmioidaan "); 
      var res = editor.GetEntity(entOpts);
      if (res.Status != PromptStatus.OK)
        return;

      using (var tr = new clsTransaction(doc))
      {
        var ent = tr.GetObject(res.ObjectId) as Autodesk.AutoCAD.DatabaseServices.Entity;
        // Builds the Surface straight from the picked entity's layer instead of going through
        // Surface.Select.
        var surface = new Surface(ent.Layer);
        surface.Triangulate(tr);
        tr.Commit();
      }
    }

    [CommandMethod("VNNP_GARNOTRO_SI_WRITE_LAYER_AS_DWG")]
    public void WriteSurfaceToDwg()
    {
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null)
        return;
      // Uses the previous surface name as the default but does not update it.
      var surface = Surface.Select(previousSurfaceName_);
      if (surface == null)
        return;

      using (var tr = new clsTransaction(doc))
      {
        surface.WriteToDwgFile(tr);
        tr.Commit();
      }
    }

    [CommandMethod("VNNP_GARNOTRO_SI_REFRESH_LAYER")]
    public void RefreshLayer()
    {
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null)
        return;
      // Opens a transaction and commits it with no changes in between.
      using (var tr = new clsTransaction(doc))
      {
        tr.Commit();
      }
    }
  }
}

/*
 * Runs the example host's Main in-process for each test against a private copy of the sample
 * drawing, feeding the typed lines through standard input and capturing standard output. It then
 * checks the result through the active document or through the files on disk. The constructor
 * gives each test instance its own temp folder. That folder holds the drawing copy and, through
 * QUADRI_MODEL_DIR, the Quadri store, so tests that save and read surfaces see only their own
 * data. Dispose removes the folder. The Entities and Points helpers select by layer on whichever
 * document is active after Run has returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GARNOTRO.Soundings.SurfaceInterpretation;
using GARNOTRO.Soundings.SurfaceInterpretation.Example;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Each test runs the example host on a copy of the sample drawing with typed lines, as a user
/// runs the commands. In the sample, section 0 (station 100) is drawn around x 0, section 1
/// (station 120) around x 100, and section 2 around x 200, with drawing Y as the elevation; the
/// KALLIO points lie on the plane z = 20 - 0.1 (y - 2000).
/// </summary>
public class CommandTests : IDisposable
{
  private readonly string folder_ = Path.Combine(Path.GetTempPath(), "si-tests-" + Guid.NewGuid().ToString("N"));

  private string Drawing { get { return Path.Combine(folder_, "sample.dwg"); } }

  public CommandTests()
  {
    Directory.CreateDirectory(folder_);
    File.Copy(Path.Combine(AppContext.BaseDirectory, "sample.dwg"), Drawing);
    // This is set before Main runs because QuadriModel reads the variable when an instance is
    // created; the same value lets a test build its own QuadriModel afterwards and read what the
    // commands stored.
    Environment.SetEnvironmentVariable("QUADRI_MODEL_DIR", Path.Combine(folder_, "quadri"));
  }

  public void Dispose()
  {
    Directory.Delete(folder_, true);
  }

  /// <summary>
  /// Each argument is one typed line and an empty string is a bare Enter; the trailing newline ends
  /// the last line. A nonzero exit code fails the test, and the finally restores the console output
  /// even then.
  /// </summary>
  private string Run(params string[] lines)
  {
    var output = new StringWriter();
    var console = Console.Out;
    Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
    Console.SetOut(output);
    try
    {
      Assert.Equal(0, Program.Main(new[] { Drawing }));
    }
    finally
    {
      Console.SetOut(console);
    }
    return output.ToString();
  }

  /// <summary>
  /// Group code 8 filters by layer name and accepts wildcards such as KALLIO*. Any status other
  /// than OK, as when nothing matches, gives an empty list, and OfType drops entities of other
  /// types on those layers.
  /// </summary>
  private static List<T> Entities<T>(string layer) where T : Entity
  {
    var doc = AcadApp.DocumentManager.MdiActiveDocument;
    var res = doc.Editor.SelectAll(new SelectionFilter(new[] { new TypedValue(8, layer) }));
    if (res.Status != PromptStatus.OK)
      return new List<T>();
    using (var tr = new clsTransaction(doc))
      return res.Value.GetObjectIds().Select(id => tr.GetObject(id)).OfType<T>().ToList();
  }

  private static List<Point3d> Points(string layer)
  {
    return Entities<DBPoint>(layer).Select(p => p.Position).ToList();
  }

  private static bool Near(Point3d p, double x, double y, double z)
  {
    return Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6 && Math.Abs(p.Z - z) < 1e-6;
  }

  [Fact]
  public void Load_CheckReturnsOne_RefreshCommits()
  {
    // The parenthesised line is typed as a LISP call, whose result 1 is echoed after the Command
    // prompt.
    var output = Run("(VNNP_GARNOTRO_SI_CHECK)", "VNNP_GARNOTRO_SI_REFRESH_LAYER");

    Assert.NotNull(Commands.Instance);
    Assert.Contains("Command: 1", output);
    Assert.False(clsTransaction.IsActive);
    Assert.Equal(4, File.ReadAllLines(Drawing).Count(l => l.StartsWith("POINT KALLIO ")));
  }

  [Fact]
  public void CreatePoints_PicksDiagramAndSectionPoints_StepsAndReopensTheSection()
  {
    // Picks map to world points this way: -5,20 in section 0 (around x 0, station 100) gives (995,
    // 2000, 20), 105,19 in section 1 (around x 100, station 120) gives (1005, 2020, 19), and
    // 110,25 gives (1010, 2020, 25). Eight points are the sample's four plus four picked. Profile
    // lines all starting between x 80 and 120 show that section 1 is the one left open.
    Run("VNNP_GARNOTRO_SI_CREATE_POINTS", "KALLIO", "-5,20", "Piste", "5,19.8", "2", "S", "S", "E", "d", "105,19", "Virk", "",
      "VNNP_GARNOTRO_SI_CREATE_POINTS", "", "p", "110,25", "", "");

    var points = Points("KALLIO");
    Assert.Equal(8, points.Count);
    Assert.Contains(points, p => Near(p, 995, 2000, 20));
    Assert.Contains(points, p => Near(p, 1005, 2002, 19.8));
    Assert.Contains(points, p => Near(p, 1005, 2020, 19));
    Assert.Contains(points, p => Near(p, 1010, 2020, 25));
    Assert.NotEmpty(Entities<Line>("KALLIO_PROFIILI"));
    Assert.All(Entities<Line>("KALLIO_PROFIILI"), l => Assert.InRange(l.StartPoint.X, 80, 120));
  }

  [Fact]
  public void CreatePoints_PickThatIsNoDiagram_AddsNoPoint()
  {
    // 0,10 hits no sounding diagram, so the command prints its message and the sample's four
    // KALLIO points stay four.
    var output = Run("VNNP_GARNOTRO_SI_CREATE_POINTS", "KALLIO", "0,10", "");

    Assert.Contains("Osoitettu kohde ei ole kairausdiagrammi.", output);
    Assert.Equal(4, Points("KALLIO").Count);
  }

  [Fact]
  public void CreatePoints_OnALayerNamedInOtherCase_AddsToThatLayer()
  {
    // The drawing text is rewritten so the layer is named Kallio while KALLIO is typed; five
    // points selected under KALLIO shows the new point joined the existing four.
    File.WriteAllText(Drawing, File.ReadAllText(Drawing).Replace("KALLIO", "Kallio"));

    Run("VNNP_GARNOTRO_SI_CREATE_POINTS", "KALLIO", "-5,20", "");

    Assert.Equal(5, Points("KALLIO").Count);
  }

  [Fact]
  public void Refresh_CutsTheSectionPlane_AndReplacesOnlyThatSectionsProfile()
  {
    Run("VNNP_GARNOTRO_SI_CREATE_POINTS", "KALLIO", "Virk", "S", "Virk", "Virk", "");

    var lines = Entities<Line>("KALLIO_PROFIILI");
    // Section 0 is drawn near x 0 and section 1 near x 100, so x 50 splits the lines between them.
    var inSection0 = lines.Where(l => l.StartPoint.X < 50).ToList();
    var inSection1 = lines.Where(l => l.StartPoint.X > 50).ToList();
    Assert.NotEmpty(inSection0);
    // With the plane z = 20 - 0.1 (y - 2000), section 0 at y 2000 cuts at 20, and section 1 at y
    // 2020 cuts at 20 - 0.1 * 20 = 18. Section 1's lines span x 85 to 115 and their lengths sum to
    // that full 30.
    Assert.All(inSection0, l => Assert.Equal(20, l.StartPoint.Y, 6));
    Assert.All(inSection1, l => Assert.Equal(18, l.EndPoint.Y, 6));
    Assert.Equal(85, inSection1.Min(l => Math.Min(l.StartPoint.X, l.EndPoint.X)), 6);
    Assert.Equal(115, inSection1.Max(l => Math.Max(l.StartPoint.X, l.EndPoint.X)), 6);
    Assert.Equal(30, inSection1.Sum(l => Math.Abs(l.EndPoint.X - l.StartPoint.X)), 6);
  }

  [Fact]
  public void ErasePoints_ByPickedEntityWithWildcard_AndByList()
  {
    // 985,1995 picks a KALLIO point in plan, and the final empty replies erase by list. Afterwards
    // no KALLIO* or MOREEN* layer holds anything, while the polylines on KAIRAUS and POITUTMP
    // remain.
    Run("VNNP_GARNOTRO_SI_TRIANGULATE_LAYER", "985,1995", "VNNP_GARNOTRO_SI_ERASE_POINTS", "985,1995",
      "VNNP_GARNOTRO_SI_CREATE_POINTS", "MOREEN", "-5,15", "", "VNNP_GARNOTRO_SI_ERASE_POINTS", "", "");

    Assert.Empty(Entities<Entity>("KALLIO*"));
    Assert.Empty(Entities<Entity>("MOREEN*"));
    Assert.Equal(3, Entities<Polyline>("KAIRAUS").Count);
    Assert.Single(Entities<Polyline>("POITUTMP"));
  }

  [Fact]
  public void TriangulateLayer_DrawsFaces()
  {
    Run("VNNP_GARNOTRO_SI_TRIANGULATE_LAYER", "985,1995");

    // The sample's four KALLIO points give two triangles.
    Assert.Equal(2, Entities<Face>("KALLIO_KOLMIOT").Count);
  }

  [Fact]
  public void Triangulate_FewerThanThreePoints_GivesMessageAndNoFaces()
  {
    // The single MOREEN point, picked at -5,15 in section 0, lands at (995, 2000, 15), where the
    // triangulate pick finds it.
    var output = Run("VNNP_GARNOTRO_SI_CREATE_POINTS", "MOREEN", "-5,15", "", "VNNP_GARNOTRO_SI_TRIANGULATE_LAYER", "995,2000");

    Assert.Contains("Pinnalla MOREEN on alle kolme pistettä", output);
    Assert.Empty(Entities<Face>("MOREEN*"));
  }

  [Fact]
  public void WriteLayerAsDwg_WritesTheSurface_OrTellsThatNothingIsThere()
  {
    var output = Run("VNNP_GARNOTRO_SI_TRIANGULATE_LAYER", "985,1995", "VNNP_GARNOTRO_SI_WRITE_LAYER_AS_DWG", "KALLIO",
      "VNNP_GARNOTRO_SI_WRITE_LAYER_AS_DWG", "MOREEN");

    // The surface file is written beside the drawing and named after the surface. It holds the
    // surface's points and faces but no KAIRAUS polylines.
    var written = File.ReadAllLines(Path.Combine(folder_, "KALLIO.dwg"));
    Assert.Equal(4, written.Count(l => l.StartsWith("POINT KALLIO ")));
    Assert.Equal(2, written.Count(l => l.StartsWith("3DFACE KALLIO_KOLMIOT ")));
    Assert.DoesNotContain(written, l => l.Contains("KAIRAUS"));
    Assert.Contains("Tasoilla MOREEN* ei ole kohteita.", output);
    Assert.False(File.Exists(Path.Combine(folder_, "MOREEN.dwg")));
  }

  [Fact]
  public void SaveLayerToQuadri_SavesThePoints()
  {
    var output = Run("VNNP_GARNOTRO_SI_SAVE_LAYER_TO_QUADRI", "985,1995", "");

    Assert.Contains("4 pistettä talletettu Quadriin pinnalle KALLIO.", output);
    // A fresh QuadriModel reads the folder set in the constructor, so this checks what the command
    // stored.
    Assert.Equal(4, new Quadri.QuadriModel().ReadSurface("KALLIO").Count);
  }

  [Fact]
  public void ReadLayerFromQuadri_BringsThePointsAndTrianglesBack_OrTellsThatTheModelLacksIt()
  {
    var output = Run("VNNP_GARNOTRO_SI_SAVE_LAYER_TO_QUADRI", "985,1995", "", "VNNP_GARNOTRO_SI_ERASE_POINTS", "985,1995",
      "VNNP_GARNOTRO_SI_READ_LAYER_FROM_QUADRI", "KALLIO", "VNNP_GARNOTRO_SI_READ_LAYER_FROM_QUADRI", "MOREEN");

    var points = Points("KALLIO");
    Assert.Equal(4, points.Count);
    // Both points lie on the sample plane: 20 - 0.1 (1995 - 2000) = 20.5 and 20 - 0.1 (2045 -
    // 2000) = 15.5, so reading back keeps elevations. The two faces show the triangles are rebuilt
    // too.
    Assert.Contains(points, p => Near(p, 985, 1995, 20.5));
    Assert.Contains(points, p => Near(p, 1015, 2045, 15.5));
    Assert.Equal(2, Entities<Face>("KALLIO_KOLMIOT").Count);
    Assert.Contains("Quadrimallissa ei ole pintaa MOREEN.", output);
  }
}

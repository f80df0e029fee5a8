// Stands in for the Quadri model server, which can't be had here: it stores each surface's points
// for real, one text file a surface ("x y z" a line), in the folder that the environment variable
// QUADRI_MODEL_DIR names, by default quadri-model under the temp directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Quadri
{
  public class QuadriModel
  {
    private readonly string folder_ = Environment.GetEnvironmentVariable("QUADRI_MODEL_DIR")
      ?? Path.Combine(Path.GetTempPath(), "quadri-model");

    private string PathOf(string surfaceName) { return Path.Combine(folder_, surfaceName + ".txt"); }

    public void WriteSurface(string surfaceName, IEnumerable<double[]> points)
    {
      Directory.CreateDirectory(folder_);
      File.WriteAllLines(PathOf(surfaceName),
        points.Select(p => string.Join(" ", p.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
    }

    /// <summary>
    /// The surface's points, or null when the model holds no surface of that name.
    /// </summary>
    public List<double[]> ReadSurface(string surfaceName)
    {
      if (!File.Exists(PathOf(surfaceName)))
        return null;
      return File.ReadAllLines(PathOf(surfaceName))
        .Select(l => l.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
    }
  }
}

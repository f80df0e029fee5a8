// Stands in for AutoCAD's Autodesk.AutoCAD.EditorInput, which can't be had here: the command line
// is standard input and output. A prompt prints its message with its keywords and default, then
// reads a line: a keyword typed whole or by a prefix that only it has (case ignored), a point as
// x,y or x,y,z, a number; an empty line is Enter, end of input is Cancel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
  public enum PromptStatus { OK, Keyword, None, Cancel, Error }

  public class KeywordCollection : List<string>
  {
    public string Default { get; set; }
  }

  public abstract class PromptOptions
  {
    protected PromptOptions(string message) { Message = message; }

    public string Message { get; }

    public KeywordCollection Keywords { get; } = new KeywordCollection();

    public bool AllowNone { get; set; }
  }

  public class PromptEntityOptions : PromptOptions
  {
    public PromptEntityOptions(string message) : base(message) { }
  }

  public class PromptPointOptions : PromptOptions
  {
    public PromptPointOptions(string message) : base(message) { }
  }

  public class PromptKeywordOptions : PromptOptions
  {
    public PromptKeywordOptions(string message) : base(message) { }
  }

  public class PromptDoubleOptions : PromptOptions
  {
    public PromptDoubleOptions(string message) : base(message) { }

    internal string DefaultText { get; private set; }

    /// <summary>
    /// Setting a value makes it the Enter default here; AutoCAD also needs UseDefaultValue set to
    /// true before it shows or uses it.
    /// </summary>
    public double DefaultValue { set { DefaultText = value.ToString(CultureInfo.InvariantCulture); } }
  }

  public class PromptResult
  {
    internal PromptResult() { }

    public PromptStatus Status { get; internal set; }

    public string StringResult { get; internal set; }
  }

  public class PromptEntityResult : PromptResult
  {
    public ObjectId ObjectId { get; internal set; }

    public Point3d PickedPoint { get; internal set; }
  }

  public class PromptPointResult : PromptResult
  {
    public Point3d Value { get; internal set; }
  }

  public class PromptDoubleResult : PromptResult
  {
    public double Value { get; internal set; }
  }

  public class SelectionFilter
  {
    public SelectionFilter(TypedValue[] values) { Values = values; }

    internal TypedValue[] Values { get; }
  }

  public class SelectionSet
  {
    private readonly ObjectId[] ids_;

    internal SelectionSet(ObjectId[] ids) { ids_ = ids; }

    public int Count { get { return ids_.Length; } }

    public ObjectId[] GetObjectIds() { return ids_; }
  }

  public class PromptSelectionResult
  {
    internal PromptSelectionResult(ObjectId[] ids)
    {
      Status = ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error;
      Value = ids.Length > 0 ? new SelectionSet(ids) : null;
    }

    public PromptStatus Status { get; }

    public SelectionSet Value { get; }
  }

  public class Editor
  {
    /// <summary>
    /// How near a typed point must come to an entity's vertices or segments, in plan, to pick it.
    /// </summary>
    private const double PickTolerance = 0.5;

    private readonly Database database_;

    private ViewTableRecord view_ = new ViewTableRecord();

    internal Editor(Database database) { database_ = database; }

    public void WriteMessage(string message) { Console.Write(message); }

    public ViewTableRecord GetCurrentView() { return view_.Copy(); }

    public void SetCurrentView(ViewTableRecord value) { view_ = value.Copy(); }

    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
      var res = new PromptEntityResult();
      return Prompt(options, res, null, PromptStatus.Keyword, text =>
      {
        var pt = Point3d.Parse(text);
        if (!pt.HasValue)
          return "Point or option keyword required.";
        var picked = database_.Entities.LastOrDefault(e => Distance(e, pt.Value) <= PickTolerance);
        if (picked == null)
          return "Nothing selected.";
        res.ObjectId = picked.Id;
        res.PickedPoint = pt.Value;
        return null;
      });
    }

    public PromptPointResult GetPoint(PromptPointOptions options)
    {
      var res = new PromptPointResult();
      return Prompt(options, res, null, PromptStatus.Keyword, text =>
      {
        var pt = Point3d.Parse(text);
        if (!pt.HasValue)
          return "Point or option keyword required.";
        res.Value = pt.Value;
        return null;
      });
    }

    public PromptDoubleResult GetDouble(PromptDoubleOptions options)
    {
      var res = new PromptDoubleResult();
      return Prompt(options, res, options.DefaultText, PromptStatus.Keyword, text =>
      {
        double value;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
          return "Requires numeric value.";
        res.Value = value;
        return null;
      });
    }

    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
      return Prompt(options, new PromptResult(), options.Keywords.Default, PromptStatus.OK, text => "Invalid option keyword.");
    }

    /// <summary>
    /// Prompts until the line is a keyword, a value that read accepts (it returns null, or else the
    /// complaint to show), Enter or the end of input.
    /// </summary>
    private T Prompt<T>(PromptOptions options, T res, string defaultText, PromptStatus keywordStatus, Func<string, string> read)
      where T : PromptResult
    {
      var message = options.Message;
      if (options.Keywords.Count > 0)
        message += "[" + string.Join("/", options.Keywords) + "]";
      if (defaultText != null)
        message += " <" + defaultText + ">";
      if (message != options.Message)
        message += ": ";
      while (true)
      {
        Console.Write(message);
        var text = Console.In.ReadLine();
        res.Status = PromptStatus.Cancel;
        if (text == null)
          return res;
        text = text.Trim();
        res.Status = options.AllowNone ? PromptStatus.None : PromptStatus.Error;
        if (text.Length == 0 && defaultText == null)
          return res;
        if (text.Length == 0)
          text = defaultText;
        var keywords = options.Keywords.Where(k => k.StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList();
        var keyword = options.Keywords.FirstOrDefault(k => string.Equals(k, text, StringComparison.OrdinalIgnoreCase))
          ?? (keywords.Count == 1 ? keywords[0] : null);
        res.Status = keyword != null ? keywordStatus : PromptStatus.OK;
        res.StringResult = keyword;
        var complaint = keyword != null ? null : read(text);
        if (complaint == null)
          return res;
        Console.WriteLine(complaint);
      }
    }

    private static double Distance(Entity entity, Point3d pt)
    {
      var v = entity.Vertices;
      // Only the vertices and the segments between consecutive vertices count. A circle is
      // therefore picked near its centre rather than on its circumference as in AutoCAD. A 3D
      // face's closing edge, from its last vertex back to its first, is never tested.
      return Enumerable.Range(0, v.Count).Min(i => DistanceToSegment(pt, v[i], v[Math.Min(i + 1, v.Count - 1)]));
    }

    private static double DistanceToSegment(Point3d p, Point3d a, Point3d b)
    {
      double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
      var t = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length));
      return Math.Sqrt(Math.Pow(p.X - a.X - t * dx, 2) + Math.Pow(p.Y - a.Y - t * dy, 2));
    }

    /// <summary>
    /// Honours the filter codes 1001 (an XData application), 8 (a layer name, * as a wildcard) and
    /// 0 (a DXF entity type); every value of the filter must match.
    /// </summary>
    public PromptSelectionResult SelectAll(SelectionFilter filter)
    {
      return new PromptSelectionResult(database_.Entities.Where(e => filter.Values.All(v => Matches(e, v))).Select(e => e.Id).ToArray());
    }

    private static bool Matches(Entity entity, TypedValue filter)
    {
      var text = (string)filter.Value;
      if (filter.TypeCode == 1001)
        return entity.GetXDataForApplication(text) != null;
      var value = filter.TypeCode == 8 ? entity.Layer : filter.TypeCode == 0 ? entity.DxfName : null;
      // AutoCAD filters on many more codes; here any other code throws.
      if (value == null)
        throw new NotSupportedException("Selection filter code " + filter.TypeCode);
      // Only * is a wildcard here; AutoCAD's ?, # and comma-separated alternatives are matched
      // literally.
      return Regex.IsMatch(value, "^" + Regex.Escape(text).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
    }
  }
}

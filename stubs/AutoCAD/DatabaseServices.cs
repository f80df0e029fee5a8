// Stands in for AutoCAD's Autodesk.AutoCAD.DatabaseServices, which can't be had here: a drawing
// database held in memory, with only the types and members that the plug-in calls. Objects are
// changed in place, so Commit has nothing left to do and an aborted transaction keeps its changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
  public enum OpenMode { ForRead, ForWrite }

  public enum DwgVersion { Current }

  public struct Handle
  {
    public Handle(long value) { Value = value; }

    public long Value { get; }
  }

  public struct ObjectId
  {
    internal ObjectId(Database database, long handle) { Database = database; handle_ = handle; }

    private readonly long handle_;

    internal Database Database { get; }

    internal DBObject Object { get { return Database.Objects[handle_]; } }

    public static ObjectId Null { get { return default(ObjectId); } }

    public Handle Handle { get { return new Handle(handle_); } }

    public bool IsValid { get { return Database != null && Database.Objects.ContainsKey(handle_); } }

    public static bool operator ==(ObjectId a, ObjectId b) { return a.Database == b.Database && a.handle_ == b.handle_; }

    public static bool operator !=(ObjectId a, ObjectId b) { return !(a == b); }

    public override bool Equals(object obj) { return obj is ObjectId && this == (ObjectId)obj; }

    public override int GetHashCode() { return handle_.GetHashCode(); }
  }

  public class ObjectIdCollection : List<ObjectId>
  {
    public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
  }

  public struct TypedValue
  {
    public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }

    public short TypeCode { get; }

    public object Value { get; }
  }

  public class ResultBuffer
  {
    private readonly TypedValue[] values_;

    internal ResultBuffer(TypedValue[] values) { values_ = values; }

    public TypedValue[] AsArray() { return values_; }
  }

  public class DBObject
  {
    public ObjectId Id { get; internal set; }

    public bool IsErased { get; private set; }

    public void Erase() { IsErased = true; }

    /// <summary>
    /// Does nothing here, as objects have no read-only state; in AutoCAD it switches an object
    /// opened ForRead to ForWrite.
    /// </summary>
    public void UpgradeOpen() { }
  }

  /// <summary>
  /// An entity is its DXF type name, its layer, its vertices and its XData.
  /// </summary>
  public abstract class Entity : DBObject
  {
    internal Entity(string dxfName, params Point3d[] vertices) { DxfName = dxfName; Vertices = vertices.ToList(); }

    private static readonly Dictionary<string, Func<Entity>> types_ = new Dictionary<string, Func<Entity>>
    {
      { "POINT", () => new DBPoint() }, { "CIRCLE", () => new Circle() }, { "LINE", () => new Line() },
      { "LWPOLYLINE", () => new Polyline() }, { "3DFACE", () => new Face() },
    };

    internal static Entity Create(string dxfName) { return types_[dxfName](); }

    internal string DxfName { get; }

    internal List<Point3d> Vertices { get; }

    internal List<TypedValue> XData { get; } = new List<TypedValue>();

    public string Layer { get; internal set; } = "0";

    public void SetLayerId(ObjectId layerId, bool doSubents) { Layer = ((LayerTableRecord)layerId.Object).Name; }

    /// <summary>
    /// An application's XData runs from its 1001 entry up to the next 1001 entry.
    /// </summary>
    public ResultBuffer GetXDataForApplication(string appName)
    {
      var start = XData.FindIndex(v => v.TypeCode == 1001 && (string)v.Value == appName);
      if (start < 0)
        return null;
      return new ResultBuffer(XData.Skip(start).TakeWhile((v, i) => i == 0 || v.TypeCode != 1001).ToArray());
    }

    internal Entity Clone()
    {
      var copy = Create(DxfName);
      copy.Layer = Layer;
      copy.Vertices.AddRange(Vertices);
      copy.XData.AddRange(XData);
      return copy;
    }
  }

  public class DBPoint : Entity
  {
    internal DBPoint() : base("POINT") { }

    public DBPoint(Point3d position) : base("POINT", position) { }

    public Point3d Position { get { return Vertices[0]; } }
  }

  public class Circle : Entity
  {
    internal Circle() : base("CIRCLE") { }

    public Point3d Center { get { return Vertices[0]; } }
  }

  public class Line : Entity
  {
    internal Line() : base("LINE") { }

    public Line(Point3d startPoint, Point3d endPoint) : base("LINE", startPoint, endPoint) { }

    public Point3d StartPoint { get { return Vertices[0]; } }

    public Point3d EndPoint { get { return Vertices[1]; } }
  }

  public class Polyline : Entity
  {
    internal Polyline() : base("LWPOLYLINE") { }

    public Polyline(int vertices) : this() { }

    /// <summary>
    /// Bulge and widths are dropped, unlike AutoCAD, which keeps them for each vertex, so an arc
    /// segment comes out straight here.
    /// </summary>
    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
      Vertices.Insert(index, new Point3d(pt.X, pt.Y, 0));
    }
  }

  public class Face : Entity
  {
    internal Face() : base("3DFACE") { }

    /// <summary>
    /// The four edge-visibility flags are ignored; AutoCAD stores them on the face.
    /// </summary>
    public Face(Point3d p0, Point3d p1, Point3d p2, Point3d p3, bool e0, bool e1, bool e2, bool e3)
      : base("3DFACE", p0, p1, p2, p3) { }
  }

  /// <summary>
  /// The ids of the objects that a table or a block holds; erased ones are passed over.
  /// </summary>
  public abstract class ObjectContainer : DBObject, IEnumerable<ObjectId>
  {
    internal readonly List<ObjectId> Ids = new List<ObjectId>();

    internal ObjectId Append(DBObject obj)
    {
      Ids.Add(Id.Database.Add(obj));
      return obj.Id;
    }

    public IEnumerator<ObjectId> GetEnumerator() { return Ids.Where(id => !id.Object.IsErased).GetEnumerator(); }

    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }

  public class BlockTableRecord : ObjectContainer
  {
    public ObjectId AppendEntity(Entity entity) { return Append(entity); }
  }

  public class SymbolTableRecord : DBObject
  {
    public string Name { get; set; }
  }

  public class LayerTableRecord : SymbolTableRecord
  {
    public Color Color { get; set; }

    public string Description { get; set; }
  }

  public class TextStyleTableRecord : SymbolTableRecord { }

  public class SymbolTable : ObjectContainer
  {
    public bool Has(string name) { return this.Any(id => Named(id, name)); }

    public ObjectId this[string name] { get { return this.First(id => Named(id, name)); } }

    public ObjectId Add(SymbolTableRecord record)
    {
      if (Has(record.Name))
        throw new ArgumentException("eDuplicateRecordName");
      return Append(record);
    }

    private static bool Named(ObjectId id, string name)
    {
      return string.Equals(((SymbolTableRecord)id.Object).Name, name, StringComparison.OrdinalIgnoreCase);
    }
  }

  public class LayerTable : SymbolTable { }

  public class TextStyleTable : SymbolTable { }

  public static class SymbolUtilityServices
  {
    public static ObjectId GetBlockModelSpaceId(Database db) { return db.ModelSpace.Id; }
  }

  public class ViewTableRecord
  {
    public Point2d CenterPoint { get; set; }

    public double Height { get; set; } = 100;

    public double Width { get; set; } = 150;

    public Vector3d ViewDirection { get; } = new Vector3d(0, 0, 1);

    public Point3d Target { get; }

    public double ViewTwist { get; }

    internal ViewTableRecord Copy() { return (ViewTableRecord)MemberwiseClone(); }
  }

  public class Transaction : IDisposable
  {
    internal Transaction() { }

    public bool IsDisposed { get; private set; }

    public DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false, false); }

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) { return GetObject(id, mode, openErased, false); }

    /// <summary>
    /// Mode and both flags are ignored and the same object is returned, so it can be changed even
    /// when opened ForRead; AutoCAD throws eNotOpenForWrite on such a change and refuses ForWrite
    /// on a locked layer unless forced.
    /// </summary>
    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
      var obj = id.Object;
      if (obj.IsErased && !openErased)
        throw new InvalidOperationException("eWasErased");
      return obj;
    }

    /// <summary>
    /// Does nothing here, because AppendEntity has already stored the object; in AutoCAD this call
    /// ties the new object to the transaction, which then commits or aborts it.
    /// </summary>
    public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

    public void Commit() { }

    public void Abort() { }

    public void Dispose() { IsDisposed = true; }
  }

  public class TransactionManager
  {
    internal TransactionManager() { }

    public Transaction StartTransaction() { return new Transaction(); }

    public void EnableGraphicsFlush(bool doIt) { }

    public void QueueForGraphicsFlush() { }
  }

  public class Database : IDisposable
  {
    internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();

    private long nextHandle_ = 1;

    internal Database()
    {
      ModelSpace = new BlockTableRecord();
      Add(ModelSpace);
      LayerTableId = Add(new LayerTable());
      TextStyleTableId = Add(new TextStyleTable());
      AddLayer("0", 7);
    }

    internal ObjectId Add(DBObject obj)
    {
      obj.Id = new ObjectId(this, nextHandle_++);
      Objects[obj.Id.Handle.Value] = obj;
      return obj.Id;
    }

    internal BlockTableRecord ModelSpace { get; }

    internal IEnumerable<Entity> Entities { get { return ModelSpace.Select(id => (Entity)id.Object); } }

    internal IEnumerable<LayerTableRecord> Layers { get { return ((LayerTable)LayerTableId.Object).Select(id => (LayerTableRecord)id.Object); } }

    internal void AddLayer(string name, short colorIndex)
    {
      var table = (LayerTable)LayerTableId.Object;
      if (!table.Has(name))
        table.Add(new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex) });
    }

    public TransactionManager TransactionManager { get; } = new TransactionManager();

    public ObjectId LayerTableId { get; }

    public ObjectId TextStyleTableId { get; }

    public string Filename { get; internal set; }

    public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int reserved)
    {
      return Objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
    }

    /// <summary>
    /// A new database with copies of the entities and of their layers; the entities keep their coordinates.
    /// </summary>
    public Database Wblock(ObjectIdCollection outObjIds, Point3d basePoint)
    {
      var db = new Database();
      foreach (var entity in outObjIds.Select(id => (Entity)id.Object))
      {
        db.AddLayer(entity.Layer, Layers.First(l => l.Name == entity.Layer).Color.ColorIndex);
        db.ModelSpace.AppendEntity(entity.Clone());
      }
      return db;
    }

    public void SaveAs(string fileName, DwgVersion version)
    {
      DrawingFile.Write(this, fileName);
      Filename = fileName;
    }

    public void Dispose() { }
  }
}

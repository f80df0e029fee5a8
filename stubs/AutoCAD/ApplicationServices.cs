// Stands in for AutoCAD's application, document, runtime, colour and internal services, which
// can't be had here: only the members that the plug-in and the example host call.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
  public class Document
  {
    internal Document(Database database) { Database = database; Editor = new Editor(database); }

    public Database Database { get; }

    public Editor Editor { get; }

    public TransactionManager TransactionManager { get { return Database.TransactionManager; } }

    public DocumentLock LockDocument() { return new DocumentLock(); }
  }

  public class DocumentLock : IDisposable
  {
    internal DocumentLock() { }

    public void Dispose() { }
  }

  public class DocumentCollection
  {
    internal DocumentCollection() { }

    public Document MdiActiveDocument { get; set; }

    /// <summary>
    /// Commands run in their document's context.
    /// </summary>
    public bool IsApplicationContext { get { return false; } }

    /// <summary>
    /// Opens a drawing file of the stand-in's format and makes it the active document.
    /// </summary>
    public Document Open(string fileName)
    {
      MdiActiveDocument = new Document(DrawingFile.Read(fileName));
      return MdiActiveDocument;
    }
  }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
  public static class Application
  {
    public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
  }
}

namespace Autodesk.AutoCAD.Runtime
{
  public interface IExtensionApplication
  {
    void Initialize();

    void Terminate();
  }

  [AttributeUsage(AttributeTargets.Method)]
  public class CommandMethodAttribute : Attribute
  {
    public CommandMethodAttribute(string globalName) { GlobalName = globalName; }

    public string GlobalName { get; }
  }

  [AttributeUsage(AttributeTargets.Method)]
  public class LispFunctionAttribute : Attribute
  {
    public LispFunctionAttribute(string globalName) { GlobalName = globalName; }

    public string GlobalName { get; }
  }
}

namespace Autodesk.AutoCAD.Colors
{
  public enum ColorMethod { ByAci }

  public class Color
  {
    private Color(short colorIndex) { ColorIndex = colorIndex; }

    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) { return new Color(colorIndex); }

    internal short ColorIndex { get; }
  }
}

namespace Autodesk.AutoCAD.Internal
{
  public static class Utils
  {
    public static void FlushGraphics() { }
  }
}

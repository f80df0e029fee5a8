/*
 * Wraps one AutoCAD transaction together with a document lock, so callers open, look up, create
 * and list drawing objects through a single object. A constructor picks the target document or
 * database, locks the document through the `_document` setter, and starts a transaction. Callers
 * then read and write through the GetObject overloads and the model-space and layer helpers, call
 * Commit once, and finally Dispose, which ends the transaction and then releases the lock. A
 * static counter, raised by every constructor and lowered only by Dispose, reports whether any
 * instance is still alive. The model-space and layer iterators are lazy, so each object is opened
 * only when the caller's enumeration reaches it.
 */
namespace GARNOTRO.Soundings.SurfaceInterpretation
{
    using System;
    using System.Windows.Forms;
    using Acad = Autodesk.AutoCAD.ApplicationServices.Core;
    using AcApp = Autodesk.AutoCAD.ApplicationServices;
    using AcDb = Autodesk.AutoCAD.DatabaseServices;
    using AcEd = Autodesk.AutoCAD.EditorInput;
    using AcColors = Autodesk.AutoCAD.Colors;
    using AcRtm = Autodesk.AutoCAD.Runtime;
    using AcGe = Autodesk.AutoCAD.Geometry;
    using System.Drawing;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    public class clsTransaction : IDisposable
    {
        #region Internate variables
        /// <summary>
        /// Lock taken when `_document` is assigned a non-null value and released by Dispose or the
        /// finalizer; the database-only constructor never sets it, so it stays null there.
        /// </summary>
        AcApp.DocumentLock _doclock;
        AcDb.Transaction _tra;
        // number of instances are open at a time
        private static int _instanceCnt = 0;
        // check number of commit count
        private int nCommitCount = 0;
        AcApp.Document _doc;
        AcDb.Database _db;
        #endregion
        #region Properties

        /// <summary>
        /// Null when the parameterless constructor finds no active document, because no transaction
        /// is started in that case.
        /// </summary>
        public AcDb.Transaction Transaction
        {
            get
            {
                return _tra;
            }
        }

        // is true if any instance of clsTransaction is still active
        public static bool IsActive
        {
            get
            {
                return _instanceCnt > 0;
            }
        }

        public AcApp.Document Document
        {
            get
            {
                return _document;
            }
        }

        // automatically get database and document lock
        AcApp.Document _document
        {
            get
            {
                return _doc;
            }
            set
            {
                _doc = value;
                if (value != null)
                {
                    _db = value.Database;
                    _doclock = _doc.LockDocument();
                }
            }
        }

        public AcDb.Database Database
        {
            get
            {
                return _db;
            }
        }
        #endregion

        #region Constructors/Destructor

        // gets the current document
        public clsTransaction()
        {
            _instanceCnt++;
            _document = AcApp.Core.Application.DocumentManager.MdiActiveDocument;
            if (_document == null)
            {
                _tra = null;
                return;
            }
            _db = _document.Database;
            _tra = _document.TransactionManager.StartTransaction();
        }

        /// <summary>
        /// The transaction comes from the given document's own transaction manager, and the
        /// `_document` setter locks that document first; `oDoc` must not be null, since
        /// StartTransaction is called on it unconditionally.
        /// </summary>
        public clsTransaction(AcApp.Document oDoc)
        {
            _instanceCnt++;
            _document = oDoc;
            if (_document != null)
            {
                _db = _document.Database;
            }
            _tra = oDoc.TransactionManager.StartTransaction();
        }

        /// <summary>
        /// This instance has no Document, so WriteMessage does nothing.
        /// </summary>
        public clsTransaction(AcDb.Database oDb)
        {
            _instanceCnt++;
            _db = oDb;
            _tra = oDb.TransactionManager.StartTransaction();


        }

        /// <summary>
        /// Switches the active document only while running in application context and when it
        /// differs from this instance's document. The result tells only whether some document is
        /// active afterwards, not whether it is this one.
        /// </summary>
        public bool SetDocumentActive()
        {
            if (AcApp.Core.Application.DocumentManager.IsApplicationContext
                && AcApp.Core.Application.DocumentManager.MdiActiveDocument != _document)
            {
                AcApp.Core.Application.DocumentManager.MdiActiveDocument = _document;
            }
            if (AcApp.Core.Application.DocumentManager.MdiActiveDocument == null)
            {
                return false;
            }

            return true;

        }
        /// <summary>
        /// Enables graphics flushing, queues the pending changes, then forces the redraw so edits
        /// made in the open transaction show before it is committed.
        /// </summary>
        public void FlushGraphics()
        {
            if (_doc != null) 
            {
                _doc.TransactionManager.EnableGraphicsFlush(true);
                _doc.TransactionManager.QueueForGraphicsFlush();
                Autodesk.AutoCAD.Internal.Utils.FlushGraphics();
            }
        }

        /// <summary>
        /// Prefixes CR LF so the text starts on a fresh command-line line.
        /// </summary>
        public void WriteMessageLine(string sMessage)
        {
            WriteMessage("\r\n" + sMessage);
        }

        public void WriteMessage(string sMessage)
        {
            if (Document == null) return;
            if (Document.Editor == null) return;
            Document.Editor.WriteMessage(sMessage);
        }
        #endregion
        #region GetObjects

        /// <summary>
        /// Parses the handle as hexadecimal, so "1A3" becomes handle 419. Returns ObjectId.Null for
        /// empty or "0" input, text that is not hex or overflows Int64, a handle the database does
        /// not contain, or any exception during lookup. Passing false means a missing handle is
        /// never created.
        /// </summary>
        public AcDb.ObjectId GetObjectId(string handle)
        {
            if (string.IsNullOrEmpty(handle))
            {
                return AcDb.ObjectId.Null;
            }
            if (handle == "0")
            {
                return AcDb.ObjectId.Null;
            }

            if (handle == null)
            {
                return AcDb.ObjectId.Null;
            }
            var hn = new AcDb.Handle();
            try
            {
                hn = new AcDb.Handle(Convert.ToInt64(handle, 16));


            }
            catch (Exception) { return AcDb.ObjectId.Null; }
            try
            {
                AcDb.ObjectId id = this._db.GetObjectId(false, hn, 0);
                if (!id.IsValid)
                {
                    return AcDb.ObjectId.Null;
                }
                return id;
            }
            catch (Exception) { return AcDb.ObjectId.Null; }

        }

        /// <summary>
        /// Opens the object for read, including on locked layers, and keeps it only on an exact
        /// runtime type match.
        /// </summary>
        public AcDb.DBObject GetObject(Type wantedType, AcDb.ObjectId id)
        {
            return this.GetObject(wantedType, id, AcDb.OpenMode.ForRead, false, true);
        }

        /// <summary>
        /// Uses GetType() equality, so subclasses do not match: asking for typeof(Entity) on a Line
        /// returns null. Any exception is swallowed and also yields null, unlike the ObjectId
        /// overload below, which rethrows.
        /// </summary>
        public AcDb.DBObject GetObject(Type wantedType, AcDb.ObjectId id, AcDb.OpenMode openmode, bool openErased, Boolean forceOpenOnLockedLayer)
        {
            if (!id.IsValid)
            {
                return null;
            }
            try
            {
                var obj = this._tra.GetObject(id, openmode, openErased, forceOpenOnLockedLayer);
                if (obj.GetType() == wantedType)
                {
                    return obj;
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        public AcDb.DBObject GetObject(string handle)
        {
            return this.GetObject(handle, AcDb.OpenMode.ForRead, false, true);
        }

        public AcDb.DBObject GetObject(string handle, AcDb.OpenMode openMode)
        {
            return this.GetObject(handle, openMode, false, true);
        }

        /// <summary>
        /// A bad or unknown handle gives null through GetObjectId. A valid id that then fails to
        /// open reaches the rethrowing ObjectId overload, so that exception propagates.
        /// </summary>
        public AcDb.DBObject GetObject(string handle, AcDb.OpenMode openmode, bool openErased, Boolean forceOpenOnLockedLayer)
        {
            if (string.IsNullOrEmpty(handle))
            {
                return null;
            }
            AcDb.ObjectId id = this.GetObjectId(handle);
            if (!id.IsValid)
            {
                return null;
            }
            return this.GetObject(id, openmode, openErased, forceOpenOnLockedLayer);
        }

        // gets an object providing the object id (faster)
        // in read mode
        public AcDb.DBObject GetObject(AcDb.ObjectId id)
        {
            return this.GetObject(id, AcDb.OpenMode.ForRead, false, true);
        }
        // gets an object providing the object id (faster)
        public AcDb.DBObject GetObject(AcDb.ObjectId id, AcDb.OpenMode openmode)
        {
            return this.GetObject(id, openmode, false, true);
        }
        /// <summary>
        /// Keeps the defaults of the other overloads by forcing open on locked layers.
        /// </summary>
        public AcDb.DBObject GetObject(AcDb.ObjectId id, AcDb.OpenMode openmode, bool openErased)
        {
            return this.GetObject(id, openmode, openErased, true);
        }

        /// <summary>
        /// Returns null only for an invalid id. On any other failure it appends the decimal handle
        /// value to the exception's Data entry "GetObject" and rethrows with the original stack, so
        /// handle 0x1A3 is recorded as "419".
        /// </summary>
        public AcDb.DBObject GetObject(AcDb.ObjectId id, AcDb.OpenMode openmode, bool openErased, Boolean forceOpenOnLockedLayer)
        {
            if (!id.IsValid)
            {
                return null;
            }
            try
            {
                return this._tra.GetObject(id, openmode, openErased, forceOpenOnLockedLayer);

            }
            catch (Exception ex)
            {
                ex.Data["GetObject"] = ex.Data["GetObject"] + id.Handle.Value.ToString();
                throw;
            }
        }
        #endregion
        #region Commit/Dispose
        // commits the transaction
        public void Commit()
        {
            if (this._tra != null && nCommitCount == 0)
            {
                nCommitCount++;
                _tra.Commit();
            }
        }

        // default destructor: aborts the transaction if it was never committed
        ~clsTransaction()
        {
            if (_tra != null)
            {
                if (!_tra.IsDisposed && nCommitCount == 0)
                {
                    this.nCommitCount++;
                    this._tra.Abort();

                }
                this._tra.Dispose();

            }
            if (this._doclock != null)
            {
                this._doclock.Dispose();
                this._doclock = null;
            }


        }

        /// <summary>
        /// Each call lowers the shared counter. Disposing an uncommitted AutoCAD transaction rolls
        /// its changes back, so changes persist only if Commit ran before this.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            _instanceCnt--;
            if (_tra != null)
            {
                if (!_tra.IsDisposed)
                {
                    this._tra.Dispose();

                }

            }
            // The lock is released only after the transaction has ended, so the document stays
            // locked for the whole transaction.
            if (this._doclock != null)
            {
                this._doclock.Dispose();
                this._doclock = null;
            }

        }
        #endregion
        #region Iterators
        // return a list containing the ids of all objects in modelspace
        public IEnumerable<AcDb.ObjectId> ModelSpaceIds()
        {
            AcDb.OpenMode openMode = AcDb.OpenMode.ForRead;
            Boolean openErased = true;

            AcDb.ObjectId id = AcDb.SymbolUtilityServices.GetBlockModelSpaceId(_db);
            AcDb.BlockTableRecord tableRecord = (AcDb.BlockTableRecord)this._tra.GetObject(id, openMode, openErased);
            if (tableRecord != null)
            {
                foreach (AcDb.ObjectId i in tableRecord)
                {
                    yield return i;
                }
            }
        }

        // returns a list of the ids ofall objects in modelspace in the specified openmode
        public IEnumerable<AcDb.ObjectId> ModelSpaceIds(AcDb.OpenMode openMode, Boolean openErased)
        {
            AcDb.ObjectId id = AcDb.SymbolUtilityServices.GetBlockModelSpaceId(_db);
            AcDb.BlockTableRecord tableRecord = (AcDb.BlockTableRecord)this._tra.GetObject(id, openMode, openErased);
            if (tableRecord != null)
            {
                foreach (AcDb.ObjectId i in tableRecord)
                {
                    yield return i;
                }
            }
        }

        // add a newly create object to the transaction
        public void AddNewlyCreatedDBObject(Autodesk.AutoCAD.DatabaseServices.DBObject obj, bool add)
        {
            this._tra.AddNewlyCreatedDBObject(obj, add);
        }

        // append a new entity to model space
        public AcDb.ObjectId AddToModelSpace(Autodesk.AutoCAD.DatabaseServices.Entity entity)
        {
            return this.AddToModelSpace(entity, true);
        }

        /// <summary>
        /// Opens model space for write, appends the entity and registers it with this transaction.
        /// The returned id is usable at once, but the entity is kept in the drawing only if the
        /// transaction is committed before Dispose.
        /// </summary>
        public AcDb.ObjectId AddToModelSpace(AcDb.Entity entity, bool add)
        {
            AcDb.ObjectId objID;

            AcDb.BlockTableRecord record = this.getModelSpace(AcDb.OpenMode.ForWrite, false);
            objID = record.AppendEntity(entity);
            this._tra.AddNewlyCreatedDBObject(entity, add);

            return objID;
        }

        // returns the text style id according to the given text style name .. shx fonts are used unless a tff name used instead ... ie leave out "|b0|i0|c0|p2|ANSI" if using windows fonts
        public AcDb.ObjectId getTextStyleIdByName(string name)
        {
            if (name == null)
            {
                return AcDb.ObjectId.Null;
            }
            // open the text style table
            Autodesk.AutoCAD.DatabaseServices.TextStyleTable tst = this.GetObject(_db.TextStyleTableId) as AcDb.TextStyleTable;

            if (tst == null)
            {
                return AcDb.ObjectId.Null;
            }

            // convert name to lower case for comparison
            string wantedName = name.ToLower();

            if (tst.Has(name))
            {
                // style may be found in text style table by Autocad if directly specified
                return tst[name];
            }
  
            // iterate through each text style in the table
            foreach (AcDb.ObjectId id in tst)
            {
                AcDb.TextStyleTableRecord tstr = this.GetObject(id) as AcDb.TextStyleTableRecord;
                if (tstr == null)
                {
                    continue;
                }

                if (tstr.Name.ToLower() == wantedName)
                {
                    // return the text style id we are looking for
                    this.GetObject(id);
                    return id;
                }

            }

            return AcDb.ObjectId.Null;

        }
        // return a block table record representing modelspace
        public AcDb.BlockTableRecord getModelSpace()
        {
            return this.getModelSpace(AcDb.OpenMode.ForRead, true);
        }

        public AcDb.BlockTableRecord getModelSpace(AcDb.OpenMode openMode, Boolean openErased)
        {
            AcDb.ObjectId id = AcDb.SymbolUtilityServices.GetBlockModelSpaceId(this._db);
            AcDb.BlockTableRecord tableRecord = (AcDb.BlockTableRecord)this._tra.GetObject(id, openMode, openErased);
            return tableRecord;
        }

        // return an iterator list of all DB objects within modelspace of the specified type
        public IEnumerable<AcDb.DBObject> modelSpaceObjects(List<Type> lstObjectTypes, AcDb.OpenMode openMode, Boolean openErased)
        {
            AcDb.ObjectId id = AcDb.SymbolUtilityServices.GetBlockModelSpaceId(this._db);
            AcDb.BlockTableRecord tableRecord = (AcDb.BlockTableRecord)this._tra.GetObject(id, openMode, openErased);
            if (tableRecord != null)
            {
                foreach (var objID in tableRecord)
                {
                    AcDb.DBObject obj = this.GetObject(objID, openMode, openErased);

                    if (lstObjectTypes.Contains(obj.GetType()))
                    {
                        yield return obj;
                    }
                }
            }
        }

        // returns an iterator list of all DB objects within modelspace of the specified type
        public IEnumerable<AcDb.DBObject> modelSpaceObjects(Type objectType, AcDb.OpenMode openMode, Boolean openErased)
        {
            AcDb.ObjectId id = AcDb.SymbolUtilityServices.GetBlockModelSpaceId(this._db);
            AcDb.BlockTableRecord tableRecord = (AcDb.BlockTableRecord)this._tra.GetObject(id, openMode, openErased);
            if (tableRecord != null)
            {
                foreach (var objID in tableRecord)
                {
                    AcDb.DBObject obj = this.GetObject(objID, openMode, openErased);

                    if (obj.GetType() == objectType)
                    {
                        yield return obj;
                    }
                }
            }
        }

        // returns an iteraator list of all DB entities within modelspace of specified type
        public IEnumerable<AcDb.Entity> modelSpaceEntities(Type objectType)
        {
            return this.modelSpaceEntities(objectType, AcDb.OpenMode.ForRead, true);
        }

        /// <summary>
        /// Each object is cast to Entity after opening; the exact-type test then filters, so
        /// subclasses of `objectType` are skipped.
        /// </summary>
        public IEnumerable<AcDb.Entity> modelSpaceEntities(Type objectType, AcDb.OpenMode openMode, Boolean openErased)
        {
            AcDb.ObjectId id = AcDb.SymbolUtilityServices.GetBlockModelSpaceId(this._db);
            AcDb.BlockTableRecord tableRecord = (AcDb.BlockTableRecord)this._tra.GetObject(id, openMode, openErased);
            if (tableRecord != null)
            {
                foreach (var objID in tableRecord)
                {
                    AcDb.Entity obj = this.GetObject(objID, openMode, openErased) as AcDb.Entity;

                    if (obj.GetType() == objectType)
                    {
                        yield return obj;
                    }
                }
            }
        }
        #endregion

        #region Layers

        // returns the layer table ecord by name
        public AcDb.LayerTableRecord getLayerByName(string sLayerName)
        {
            foreach (AcDb.LayerTableRecord r in this.layerTableRecords())
            {
                if (r.Name.ToUpper() == sLayerName.ToUpper())
                {
                    return r;
                }
            }
            return null;
        }

        // get the layer by name or create a new one based on the given name and color
        public AcDb.LayerTableRecord getLayerByName(string sLayerName, AcColors.Color color)
        {
            return this.getLayerByName(sLayerName, color, true);

        }

        /// <summary>
        /// Names are compared ignoring case, as in the single-argument version, so "Layer1" finds
        /// an existing "LAYER1".
        /// </summary>
        public AcDb.LayerTableRecord getLayerByName(string sLayerName, AcColors.Color color, Boolean bCreateIfDoesNotExist)
        {
            foreach (AcDb.LayerTableRecord r in this.layerTableRecords())
            {
                if (r.Name.ToUpper() == sLayerName.ToUpper())
                {
                    return r;
                }
            }
            // Opens the layer table for write, adds the new record and registers it with the
            // transaction; the layer remains only if the transaction is committed.
            if (bCreateIfDoesNotExist == true)
            {

                AcDb.LayerTable lTable = (AcDb.LayerTable)this._tra.GetObject(this._db.LayerTableId, AcDb.OpenMode.ForWrite);
                AcDb.LayerTableRecord ltr = new AcDb.LayerTableRecord();
                ltr.Name = sLayerName;
                ltr.Color = color;
                lTable.Add(ltr);
                this._tra.AddNewlyCreatedDBObject(ltr, true);
                return ltr;
            }
            return null;

        }

        // deletes a layer of the given name from the database
        public Boolean deleteLayerByName(string sLayerName)
        {
            foreach (AcDb.LayerTableRecord r in this.layerTableRecords())
            {
                if (r.Name.ToUpper() == sLayerName.ToUpper())
                {
                    try
                    {
                        r.UpgradeOpen();
                        r.Erase();
                        return true;
                    }
                    catch (Exception) { return false; }
                }
            }
            return false;

        }
        // return the layer name by id of its layer entry in the database
        public string getLayerNameById(AcDb.ObjectId id)
        {
            if (!id.IsValid)
            {
                return null;
            }
            AcDb.LayerTableRecord ltr = this.GetObject(id) as AcDb.LayerTableRecord;
            if (ltr == null)
            {
                return null;
            }
            return ltr.Name;
        }

       // returns an iterator containing a list of all layers in the current database in read mode
        public IEnumerable<AcDb.LayerTableRecord> layerTableRecords()
        {

            return this.layerTableRecords(AcDb.OpenMode.ForRead);
        }

        // returns an iterator containing a list of all layers in the curent database in the specified mode
        public IEnumerable<AcDb.LayerTableRecord> layerTableRecords(AcDb.OpenMode openMode)
        {
            AcDb.LayerTable lTable = (AcDb.LayerTable)this._tra.GetObject(this._db.LayerTableId, openMode);
            if (lTable != null)
            {
                foreach (AcDb.ObjectId id in lTable)
                {
                    AcDb.LayerTableRecord ltr = (AcDb.LayerTableRecord)this._tra.GetObject(id, openMode);
                    if (ltr != null)
                    {
                        yield return ltr;
                    }
                }
            }
        }

        //returns an iterator of the names of all layers in read mode
        public IEnumerable<string> layerNames()
        {
            return this.layerNames(AcDb.OpenMode.ForRead);
        }

         // returns an iterator of the names of all layers in the specified openmode
        public IEnumerable<string> layerNames(AcDb.OpenMode openMode)
        {
            AcDb.LayerTable lTable = (AcDb.LayerTable)this._tra.GetObject(this._db.LayerTableId, openMode);
            if (lTable != null)
            {
                foreach (AcDb.ObjectId id in lTable)
                {
                    AcDb.LayerTableRecord ltr = (AcDb.LayerTableRecord)this._tra.GetObject(id, openMode);
                    if (ltr != null)
                    {
                        yield return ltr.Name;
                    }
                }
            }
        }

         // returns a sorted list of the names of all layers in read mode
        public List<string> layerNamesSorted()
        {
            return this.layerNamesSorted(AcDb.OpenMode.ForRead);
        }

         // returns a sorted list of the names of all layers in the specified openmode
        public List<string> layerNamesSorted(AcDb.OpenMode openMode)
        {
            AcDb.LayerTable lTable = (AcDb.LayerTable)this._tra.GetObject(this._db.LayerTableId, openMode);
            List<string> lList = new List<string>();

            if (lTable != null)
            {
                foreach (AcDb.ObjectId id in lTable)
                {
                    AcDb.LayerTableRecord ltr = (AcDb.LayerTableRecord)this._tra.GetObject(id, openMode);
                    if (ltr != null)
                    {
                        lList.Add(ltr.Name);
                    }
                }
            }
            lList.Sort();
            return lList;
        }

        #endregion
    }

}

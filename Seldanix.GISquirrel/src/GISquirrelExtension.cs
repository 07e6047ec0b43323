/*
 * Runs the add-in's editing sessions on database-backed layers and offers them, along with import
 * and add-layer calls, through a COM interface. Startup stores the application in a static field
 * that every other member reads, so these calls need Startup to have run and not yet be undone by
 * Shutdown. A session is StartEditingLayers, which locks rows, copies the rows this user holds
 * into a temporary edit workspace and swaps edit layers into the map. It ends with
 * StopEditingLayers, which reads the changes, writes each class back through WriteBack, unlocks
 * the rows and swaps the originals back. Both share the EditDetails singleton, whose
 * OriginalLayers and EditLayers lists are kept index-aligned. The API methods wrap these calls and
 * collect error strings instead of showing message boxes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The extension the host loads at start-up in ArcMap and ArcCatalog. It keeps the application
    /// for the rest of the add-in and hands it to the message handler, runs the editing sessions
    /// and serves the COM API.
    /// </summary>
    [ComVisible(true)]
    [Guid("6D29462C-76CB-4AD7-8B9F-DF77039B5387")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GISquirrelPlugin.GISquirrelExtension")]
    public class GISquirrelExtension : IExtension, IGISquirrelExtension
    {
        /// <summary>
        /// Shared by every instance and static member; set by Startup and reset to null by
        /// Shutdown.
        /// </summary>
        private static IApplication _application;
        /// <summary>
        /// Kept so that Shutdown detaches the handler from the same event source it was attached
        /// to; it stays null outside ArcMap.
        /// </summary>
        private static IDocumentEvents_Event _documentEvents;

        #region Component Category Registration

        [ComRegisterFunction, ComVisible(false)]
        private static void RegisterFunction(Type registerType)
        {
            // The doubled braces in the format string put literal braces around the GUID to form
            // the class's CLSID registry key.
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);
            // Registers the class in the extension categories of both ArcMap and ArcCatalog, so
            // each application loads it.
            MxExtension.Register(regKey);
            GxExtension.Register(regKey);
        }

        [ComUnregisterFunction, ComVisible(false)]
        private static void UnregisterFunction(Type registerType)
        {
            // Mirrors RegisterFunction and removes the class from both extension categories.
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);
            MxExtension.Unregister(regKey);
            GxExtension.Unregister(regKey);
        }

        #endregion

        /// <summary>
        /// The application the extension was started in; null before Startup.
        /// </summary>
        internal static IApplication Application
        {
            get { return _application; }
        }

        public string Name
        {
            get { return Properties.Resources.ApplicationName; }
        }

        public void Startup(ref object initializationData)
        {
            // The as-cast yields null when the initialization data is not an IApplication.
            _application = initializationData as IApplication;
            // The message handler keeps its own reference so that it can show messages against
            // this application; Shutdown clears it again.
            MessageHandler.Instance.Application = _application;
            // In ArcMap the layers of an opened document whose connection file was upgraded are repointed.
            _documentEvents = _application is IMxApplication ? _application.Document as IDocumentEvents_Event : null;
            // The handler is attached only when the document raises document events.
            if (_documentEvents != null)
                _documentEvents.OpenDocument += GISquirrelUtilities.RepairDatasources;
        }

        public void Shutdown()
        {
            // The handler is detached before the fields are cleared, so a later Startup does not
            // attach it a second time.
            if (_documentEvents != null)
                _documentEvents.OpenDocument -= GISquirrelUtilities.RepairDatasources;
            _documentEvents = null;
            _application = null;
            MessageHandler.Instance.Application = null;
            // Deletes the temporary paths collected during the run, such as file geodatabase edit
            // workspaces. An IOException on one path is ignored so that the loop goes on to the
            // next path.
            foreach (string path in TempFiles.FilesToDelete)
            {
                try
                {
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                    else
                        File.Delete(path);
                }
                catch (IOException)
                {
                }
            }
        }

        #region Editing

        /// <summary>
        /// Set when the host's own Stop Editing command ends the session.
        /// </summary>
        internal static bool StopEdit { get; set; }

        /// <summary>
        /// True while the session was started through the COM API, which shows no messages.
        /// </summary>
        internal static bool ApiCall { get; set; }

        internal static EditDetails EditDetailsInstance
        {
            get { return EditDetails.Instance; }
        }

        /// <summary>
        /// Locks the selected or all rows of the original layers, copies the rows this user then
        /// holds into an edit workspace and puts edit layers in the map in place of the originals.
        /// A layer that fails is left as it was and reported in errorList.
        /// </summary>
        internal static void StartEditingLayers(bool editSelected, ref List<string> errorList, bool showMsg)
        {
            EditDetails details = EditDetails.Instance;
            IMap map = ArcObjectsUtilitiesClass.Map(_application);
            // A new edit workspace is made for each session before any layer is copied, because
            // every copy goes into it.
            details.EditWorkspace = CreateEditWorkspace();
            // Iterates over a copy of the list because layers that fail are removed from
            // OriginalLayers inside the loop, and changing the list being enumerated would throw.
            foreach (IGeoFeatureLayer layer in details.OriginalLayers.ToList())
            {
                try
                {
                    // CopyToEditWorkspace has already appended the edit layer to EditLayers when
                    // it returns. The edit layer goes in at the top of the map before the original
                    // is removed.
                    IGeoFeatureLayer editLayer = CopyToEditWorkspace(layer, editSelected, details);
                    ((IMapLayers)map).InsertLayer(editLayer, false, 0);
                    map.DeleteLayer(layer);
                }
                catch (Exception ex)
                {
                    // Dropping a failed layer keeps OriginalLayers aligned with EditLayers, which
                    // gains entries only for layers that copied.
                    details.OriginalLayers.Remove(layer);
                    errorList.Add(string.Format("{0}: {1}", layer.Name, ex.Message));
                }
            }
            // The workspace edit session, without undo/redo, starts only when at least one layer
            // copied. Otherwise the state is cleared so that later calls see no running session.
            if (details.EditLayers.Count > 0)
            {
                ((IWorkspaceEdit)details.EditWorkspace).StartEditing(false);
                details.CustomizationFilter = new EditorCustomizationFilter(_application, showMsg);
                // The customization filter locks the host's UI customization for the length of the
                // session; StopEditingLayers releases it.
                _application.LockCustomization(string.Empty, details.CustomizationFilter);
            }
            else
                details.Clear();
            // With showMsg false, as on the COM path, errors go back only through errorList.
            if (showMsg && errorList.Count > 0)
                ShowErrors(errorList);
        }

        /// <summary>
        /// Writes the session's inserts, updates and deletes back to the database when saving,
        /// unlocks the rows, puts the original layers back and ends the session.
        /// </summary>
        internal static void StopEditingLayers(bool save, IMap map, ref List<string> errorList, bool showMsg)
        {
            EditDetails details = EditDetails.Instance;
            // No edit layers means no session is running, so nothing is touched.
            if (details.EditLayers.Count == 0)
                return;
            var changes = new DataChanges();
            // Changes are read only when saving, and before the workspace edit session stops. When
            // not saving, ChangedClasses is not filled, so each class gets null and WriteBack only
            // releases its locks.
            if (save)
                changes.GetDataChanges(details.EditWorkspace, _application);
            ((IWorkspaceEdit)details.EditWorkspace).StopEditing(save);
            // Walks by index because OriginalLayers[i] is the layer that EditLayers[i] stands in
            // for.
            for (int i = 0; i < details.EditLayers.Count; i++)
            {
                IGeoFeatureLayer original = details.OriginalLayers[i], editLayer = details.EditLayers[i];
                try
                {
                    string className = ((IDataset)editLayer.FeatureClass).Name;
                    // Changes are matched to the edit class by dataset name; a class with no entry
                    // gets null. The id map of the edit layer lets WriteBack find the database row
                    // behind each edit feature.
                    WriteBack(original, editLayer.FeatureClass, changes.ChangedClasses == null ? null : changes.ChangedClasses.FirstOrDefault(c => c.ClassName == className),
                        details.OriginalIds[editLayer]);
                }
                catch (Exception ex)
                {
                    // A failed write-back is reported, and the layers are still swapped back
                    // below.
                    errorList.Add(string.Format("{0}: {1}", original.Name, ex.Message));
                }
                ((IMapLayers)map).InsertLayer(original, false, 0);
                map.DeleteLayer(editLayer);
            }
            // Releases the UI lock, clears the session state and resets StopEdit, so that the next
            // session starts fresh.
            details.CustomizationFilter.Unlock();
            _application.UnlockCustomization(string.Empty);
            details.Clear();
            StopEdit = false;
            if (showMsg && errorList.Count > 0)
                ShowErrors(errorList);
        }

        /// <summary>
        /// Makes an in-memory workspace by default. A randomly named file geodatabase in the temp
        /// directory is used only when the settings turn in-memory off and file geodatabase on.
        /// </summary>
        private static IWorkspace CreateEditWorkspace()
        {
            IWorkspaceFactory factory = new InMemoryWorkspaceFactoryClass();
            string directory = string.Empty, name = Resources.ApplicationName + Resources.EditLayerSuffix;
            if (!Settings.Default.UseInMemoryEditWorkspace && Settings.Default.UseFileGDBEditWorkspace)
            {
                factory = new FileGDBWorkspaceFactoryClass();
                directory = Path.GetTempPath();
                name = Path.GetRandomFileName() + ".gdb";
            }
            IWorkspaceName workspaceName = factory.Create(directory, name, null, 0);
            // An empty directory marks the in-memory case, which has nothing on disk. Only the
            // file geodatabase path is queued for Shutdown to delete.
            if (directory.Length > 0)
                TempFiles.FilesToDelete.Add(workspaceName.PathName);
            return (IWorkspace)((IName)workspaceName).Open();
        }

        /// <summary>
        /// Locks the rows in the database and copies those whose lock column names this
        /// connection's user into a new class in the edit workspace, then builds an edit layer over
        /// it. On failure the user's locks on this class are released and the exception is
        /// rethrown. The connection is closed in both cases.
        /// </summary>
        private static IGeoFeatureLayer CopyToEditWorkspace(IGeoFeatureLayer layer, bool editSelected, EditDetails details)
        {
            var dbFClass = new DbFeatureClass(layer);
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);
            IFeatureClass source = layer.FeatureClass;
            // With editSelected the layer's selection limits the rows. Without it, or when the
            // layer has no selection set, every row is locked.
            ISelectionSet selection = editSelected ? ((IFeatureSelection)layer).SelectionSet : null;
            var selectedIds = new List<int>();
            if (selection != null)
            {
                ICursor selected;
                // The selected object ids serve both for locking, as a list such as "3,7,12", and
                // for filtering the copy loop below.
                selection.Search(null, false, out selected);
                for (IFeature feature = ((IFeatureCursor)selected).NextFeature(); feature != null; feature = ((IFeatureCursor)selected).NextFeature())
                    selectedIds.Add(feature.OID);
            }
            db.OpenConnection();
            try
            {
                if (selection != null)
                    db.LockSelectedFeatures(dbFClass, string.Join(",", selectedIds));
                else
                    db.LockAllFeatures(dbFClass);

                IFields fields = (IFields)((IClone)source.Fields).Clone();
                // The class name is the unqualified name with dots turned into underscores, then
                // "_" and the suffix; for example, "roads.main" becomes "roads_main_" followed by
                // the suffix.
                IFeatureClass editFClass = ((IFeatureWorkspace)details.EditWorkspace).CreateFeatureClass(
                    dbFClass.UnqualifiedName.Replace(".", "_") + "_" + Resources.EditLayerSuffix, fields, null, null,
                    esriFeatureType.esriFTSimple, source.ShapeFieldName, string.Empty);
                var ids = new Dictionary<int, int>();
                int lockedByIndex = source.FindField(Resources.LockedByColumn);
                IFeatureCursor cursor = source.Search(null, false);
                // Reads every source row; a selected row still locked by another user is skipped.
                for (IFeature feature = cursor.NextFeature(); feature != null; feature = cursor.NextFeature())
                {
                    // Only the rows this user holds are edited.
                    if ((selection != null && !selectedIds.Contains(feature.OID)) || !db.UserName.Equals(feature.get_Value(lockedByIndex) as string))
                        continue;
                    IFeature copy = editFClass.CreateFeature();
                    // Copies editable fields other than OID and geometry, using the same index i
                    // in source and copy, which relies on the edit class keeping the order of the
                    // cloned source fields. The new class assigns its own OID.
                    for (int i = 0; i < fields.FieldCount; i++)
                        if (fields.get_Field(i).Editable && fields.get_Field(i).Type != esriFieldType.esriFieldTypeOID && fields.get_Field(i).Type != esriFieldType.esriFieldTypeGeometry)
                            copy.set_Value(i, feature.get_Value(i));
                    // The shape is cloned so that the edit feature holds its own geometry object;
                    // a null shape stays null.
                    copy.Shape = feature.Shape == null ? null : (IGeometry)((IClone)feature.Shape).Clone();
                    copy.Store();
                    // Maps the edit OID to the source OID; WriteBack uses this map to address
                    // updates and deletes to the database rows.
                    ids.Add(copy.OID, feature.OID);
                }

                IGeoFeatureLayer editLayer = new FeatureLayerClass();
                editLayer.FeatureClass = editFClass;
                editLayer.Name = EditLayerName(layer, dbFClass);
                // The layer is registered only after every row has copied, so a failure leaves
                // EditLayers and OriginalIds unchanged.
                details.EditLayers.Add(editLayer);
                details.OriginalIds.Add(editLayer, ids);
                return editLayer;
            }
            catch
            {
                db.UnlockUsersFeatures(dbFClass);
                throw;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// The name EditLayerConverter gives an edit layer: prefix, database, editing group and
        /// layer name, joined by the delimiter. Written here because EditLayerConverter is a WPF type,
        /// which the COM API path does not name (WPF does not load under Mono, where this path runs).
        /// </summary>
        private static string EditLayerName(IGeoFeatureLayer layer, DbFeatureClass dbFClass)
        {
            // Strips a leading "database." from the layer name; database "gis" and layer
            // "gis.roads" give "roads". With group "north", the parts after the prefix are gis,
            // north and roads, joined by the delimiter. An empty group drops its part and its
            // delimiter.
            string database = dbFClass.ConnectionFile.Database;
            string layerName = layer.Name.StartsWith(database + ".") ? layer.Name.Substring(database.Length + 1) : layer.Name;
            return Resources.EditingLayerPrefix + database + Resources.EditingLayerDelimiter
                + (string.IsNullOrEmpty(dbFClass.EditingGroup) ? string.Empty : dbFClass.EditingGroup + Resources.EditingLayerDelimiter) + layerName;
        }

        /// <summary>
        /// Writes one class's inserts, updates and deletes in a single read-committed transaction.
        /// The finally block releases the user's locks and closes the connection whether the writes
        /// succeed or not.
        /// </summary>
        private static void WriteBack(IGeoFeatureLayer original, IFeatureClass editFClass, DataChanges.FeatureClassChanges changes, Dictionary<int, int> ids)
        {
            var dbFClass = new DbFeatureClass(original);
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);
            // The length and area field names and the two last-edited flags are worked out once
            // and passed to every write call. The flags are true only when the edit class has
            // those columns.
            string lengthField = editFClass.LengthField == null ? null : editFClass.LengthField.Name;
            string areaField = editFClass.AreaField == null ? null : editFClass.AreaField.Name;
            bool insertLastEditedBy = editFClass.FindField(Resources.LastEditedByColumn) != -1, insertLastEditedDate = editFClass.FindField(Resources.LastEditedDateColumn) != -1;
            db.OpenConnection();
            try
            {
                // A transaction opens only when there is at least one change. With null changes,
                // only the finally block runs.
                if (changes != null && changes.InsertedIds.Count + changes.UpdatedIds.Count + changes.DeletedIds.Count > 0)
                {
                    db.BeginTransaction(IsolationLevel.ReadCommitted, false);
                    try
                    {
                        // On the bulk path each changed row is first staged into one of three
                        // tables, then a single BulkUpdate applies them. Deleted rows are read
                        // from the original class by database id, because they no longer exist in
                        // the edit class.
                        if (db.CanBulkUpdate && Settings.Default.UseBulkUpdate)
                        {
                            string insertTable, updateTable, deleteTable;
                            IFeature feature = null;
                            db.CreateBulkUpdateTables(dbFClass, out insertTable, out updateTable, out deleteTable);
                            foreach (int id in changes.InsertedIds.Keys)
                                db.InsertFeature(dbFClass, insertTable, feature = editFClass.GetFeature(id), true, null, lengthField, areaField, insertLastEditedBy, insertLastEditedDate);
                            foreach (int id in changes.UpdatedIds.Keys)
                                db.InsertFeature(dbFClass, updateTable, feature = editFClass.GetFeature(id), true, ids[id], lengthField, areaField, insertLastEditedBy, insertLastEditedDate);
                            foreach (int id in changes.DeletedIds.Keys)
                                db.InsertFeature(dbFClass, deleteTable, feature = original.FeatureClass.GetFeature(ids[id]), true, ids[id], lengthField, areaField, false, false);
                            // feature holds the last row staged in any of the three loops; it is
                            // set, because this branch runs only when at least one change exists.
                            db.BulkUpdate(dbFClass, insertTable, updateTable, deleteTable, feature, lengthField, areaField, true, insertLastEditedBy, insertLastEditedDate);
                        }
                        else
                        {
                            // On the row-by-row path, deletes run first, then updates, then
                            // inserts. Inserts pass no database id because they have no database
                            // row yet.
                            foreach (int id in changes.DeletedIds.Keys)
                                db.DeleteFeature(dbFClass, ids[id]);
                            foreach (int id in changes.UpdatedIds.Keys)
                                db.UpdateFeature(dbFClass, null, ids[id], editFClass.GetFeature(id), lengthField, areaField, insertLastEditedBy, insertLastEditedDate);
                            foreach (int id in changes.InsertedIds.Keys)
                                db.InsertFeature(dbFClass, null, editFClass.GetFeature(id), false, null, lengthField, areaField, insertLastEditedBy, insertLastEditedDate);
                        }
                        db.CommitTransaction();
                    }
                    catch
                    {
                        // Any failure undoes all of this class's writes and is rethrown, so that
                        // StopEditingLayers records it.
                        db.RollbackTransaction();
                        throw;
                    }
                }
            }
            finally
            {
                db.UnlockUsersFeatures(dbFClass);
                db.CloseConnection();
            }
        }

        private static void ShowErrors(List<string> errorList)
        {
            // All errors appear in one warning box, one per line.
            MessageBox.Show(string.Join(Environment.NewLine, errorList.ToArray()), Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #endregion

        #region IGISquirrelExtension

        /// <summary>
        /// Pairs each original layer with its edit layer. The lists have equal length because
        /// layers that failed have already been dropped from originals.
        /// </summary>
        public bool StartEditing(string groupName, string databaseName, ref Dictionary<IGeoFeatureLayer, IGeoFeatureLayer> editLayers, ref string[] errorMessages, bool allFeatures = false)
        {
            List<IGeoFeatureLayer> originals, edits;
            // The editing group must match exactly, while a blank database name matches every
            // database.
            bool started = StartEditingApi((l, fc) => fc.EditingGroup == groupName && Matches(databaseName, fc.ConnectionFile.Database), out originals, out edits, ref errorMessages, allFeatures);
            editLayers = originals.Zip(edits, (o, e) => new KeyValuePair<IGeoFeatureLayer, IGeoFeatureLayer>(o, e)).ToDictionary(kv => kv.Key, kv => kv.Value);
            return started;
        }

        /// <summary>
        /// A blank layer name matches every add-in layer in the map.
        /// </summary>
        public bool StartEditing(string layerName, ref Dictionary<IGeoFeatureLayer, IGeoFeatureLayer> editLayers, ref string[] errorMessages, bool allFeatures = false)
        {
            List<IGeoFeatureLayer> originals, edits;
            bool started = StartEditingApi((l, fc) => Matches(layerName, l.Name), out originals, out edits, ref errorMessages, allFeatures);
            editLayers = originals.Zip(edits, (o, e) => new KeyValuePair<IGeoFeatureLayer, IGeoFeatureLayer>(o, e)).ToDictionary(kv => kv.Key, kv => kv.Value);
            return started;
        }

        public bool StartEditingLayerGroup(string groupName, string databaseName, ref IGeoFeatureLayer[] originalLayers, ref IGeoFeatureLayer[] editLayers, ref string[] errorMessages, bool allFeatures = false)
        {
            List<IGeoFeatureLayer> originals, edits;
            // Same matching as the dictionary overload, but the pairs come back as two parallel
            // arrays.
            bool started = StartEditingApi((l, fc) => fc.EditingGroup == groupName && Matches(databaseName, fc.ConnectionFile.Database), out originals, out edits, ref errorMessages, allFeatures);
            originalLayers = originals.ToArray();
            editLayers = edits.ToArray();
            return started;
        }

        public bool StartEditingLayer(string layerName, ref IGeoFeatureLayer[] originalLayers, ref IGeoFeatureLayer[] editLayers, ref string[] errorMessages, bool allFeatures = false)
        {
            List<IGeoFeatureLayer> originals, edits;
            // Same matching as the layer-name overload, returned as parallel arrays.
            bool started = StartEditingApi((l, fc) => Matches(layerName, l.Name), out originals, out edits, ref errorMessages, allFeatures);
            originalLayers = originals.ToArray();
            editLayers = edits.ToArray();
            return started;
        }

        private const string EvaluationElapsedMessage = "The evaluation period has elapsed.";

        /// <summary>
        /// A blank name matches all.
        /// </summary>
        private static bool Matches(string name, string value)
        {
            // Matches("", "roads") and Matches("roads", "roads") are true; Matches("roads",
            // "Roads") is false, because == compares ordinally.
            return string.IsNullOrEmpty(name) || name == value;
        }

        /// <summary>
        /// Starts a session on the add-in's map layers that match, showing nothing: the selected
        /// rows, or all rows with allFeatures.
        /// </summary>
        private static bool StartEditingApi(Func<IGeoFeatureLayer, DbFeatureClass, bool> match, out List<IGeoFeatureLayer> originals, out List<IGeoFeatureLayer> edits,
            ref string[] errorMessages, bool allFeatures)
        {
            // Returns true only when no error at all occurred. When some layers fail, the session
            // runs on the rest while the result is false and errorMessages lists the failures.
            var errors = new List<string>();
            originals = new List<IGeoFeatureLayer>();
            edits = new List<IGeoFeatureLayer>();
            try
            {
                // A running session is refused, because EditDetails holds only one session.
                if (Licence.Instance.EvaluationTimeElapsed)
                    errors.Add(EvaluationElapsedMessage);
                else if (EditDetails.Instance.EditLayers.Count > 0)
                    errors.Add("An editing session is already running.");
                else
                {
                    // Each add-in layer in the map is wrapped in a DbFeatureClass so that the
                    // match can read its group and database.
                    originals = GISquirrelUtilities.GetGISquirrelLayers(ArcObjectsUtilitiesClass.Map(_application)).Where(l => match(l, new DbFeatureClass(l))).ToList();
                    if (originals.Count == 0)
                        errors.Add("No matching layer in the map.");
                    else
                    {
                        EditDetails.Instance.OriginalLayers = new List<IGeoFeatureLayer>(originals);
                        ApiCall = true;
                        // Without allFeatures only the selected rows are edited; showMsg false
                        // keeps the call free of message boxes.
                        StartEditingLayers(!allFeatures, ref errors, false);
                        // Re-read from EditDetails because layers that failed to copy were removed
                        // from OriginalLayers.
                        originals = new List<IGeoFeatureLayer>(EditDetails.Instance.OriginalLayers);
                        edits = new List<IGeoFeatureLayer>(EditDetails.Instance.EditLayers);
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }
            errorMessages = errors.ToArray();
            return errors.Count == 0;
        }

        public bool StopEditing(bool save, ref string[] errorMessages)
        {
            var errors = new List<string>();
            try
            {
                // With no session this reports an error instead of returning silently as
                // StopEditingLayers does.
                if (EditDetails.Instance.EditLayers.Count == 0)
                    errors.Add("No editing session is running.");
                else
                    StopEditingLayers(save, ArcObjectsUtilitiesClass.Map(_application), ref errors, false);
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }
            errorMessages = errors.ToArray();
            return errors.Count == 0;
        }

        /// <summary>
        /// Describes a new target table from the arguments and runs the import view model's import
        /// with the given import method and progress flag. Errors from both of the view model's
        /// lists are returned.
        /// </summary>
        public bool ImportLayerFromMap(string layerName, string connectionFile, string newTableSchema, string newTableName, string newFeatureClassName,
            string editingGroup, string geometryColumnName, string idColumnName, int outputSrid, ref string[] errorMessages, bool allFeatures = false, bool showProgress = true)
        {
            var errors = new List<string>();
            try
            {
                // Takes the first layer in the map whose name equals layerName exactly.
                IGeoFeatureLayer layer = GISquirrelUtilities.GetAllLayers().FirstOrDefault(l => l.Name == layerName);
                if (Licence.Instance.EvaluationTimeElapsed)
                    errors.Add(EvaluationElapsedMessage);
                else if (layer == null)
                    errors.Add(string.Format("Layer {0} is not in the map.", layerName));
                else
                {
                    var dbFClass = new DbFeatureClass(new ConnectionFile(connectionFile));
                    dbFClass.DataSourceSchema = newTableSchema;
                    dbFClass.Name = newFeatureClassName;
                    dbFClass.DataSource = newTableName;
                    dbFClass.DataSourceType = DbFeatureClass.DataSourceTypeEnum.Table;
                    dbFClass.EditingGroup = editingGroup;
                    dbFClass.GeometryColumn = geometryColumnName;
                    dbFClass.IdColumn = idColumnName;
                    // The output SRID becomes the target spatial reference, and the geometry type
                    // is taken from the source layer.
                    dbFClass.SpatialReference = ArcObjectsUtilitiesClass.CreateSpatialReference(outputSrid);
                    dbFClass.GeometryType = layer.FeatureClass.ShapeType;
                    var importViewModel = new ImportViewModel(_application, dbFClass, layer, false);
                    importViewModel.ImportLayer(_application, dbFClass, layer, false, allFeatures ? ImportMethodEnum.AllFeatures : ImportMethodEnum.SelectedFeatures, true, showProgress);
                    errors.AddRange(importViewModel.ErrorList);
                    errors.AddRange(importViewModel.ErrorMessages);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }
            errorMessages = errors.ToArray();
            return errors.Count == 0;
        }

        public bool AddLayerToMap(string connectionFile, string featureClassName, string layerName)
        {
            try
            {
                // Finds the added layer by comparing the map's layers before and after the add.
                // The first new one is renamed when a name is given, and any exception yields
                // false.
                List<IGeoFeatureLayer> before = GISquirrelUtilities.GetAllLayers();
                GISquirrelUtilities.AddPlugInLayerToMap(_application, new DbFeatureClass(new ConnectionFile(connectionFile), featureClassName), null);
                IGeoFeatureLayer added = GISquirrelUtilities.GetAllLayers().FirstOrDefault(l => !before.Contains(l));
                if (added != null && !string.IsNullOrEmpty(layerName))
                    added.Name = layerName;
                return added != null;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}

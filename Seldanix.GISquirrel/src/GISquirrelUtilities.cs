/*
 * Static helpers that connect the add-in's database connection files to ArcMap. They repair broken
 * feature layers by reopening their workspaces, add a database feature class to the map, and
 * recognise the add-in's layers by their dataset category. They also check for, and create, the
 * metadata and domains tables a database needs. Workspaces are opened by mapping a
 * ConnectionFile's DatabaseType to a workspace factory class in this assembly, then to its COM
 * ProgID, and creating that type through Activator; RepairDatasources and AddPlugInLayerToMap both
 * use GetWorkspaceType this way. The only state shared between calls is the cached array of
 * assembly types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using Seldanix.GISquirrel.Properties;
using System.Windows;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    static class GISquirrelUtilities
    {
        /// <summary>
        /// Filled from the executing assembly on the first GetWorkspaceType call and reused
        /// afterwards, so the reflection scan runs once.
        /// </summary>
        private static Type[] _assemblyTypes;

        [DllImport("ole32.dll")]
        internal static extern int ProgIDFromCLSID([In] ref Guid clsid, 
                [MarshalAs(UnmanagedType.LPWStr)] out string lplpszProgID);

        /// <summary>
        /// Walks the geo feature layers of every map in the document and reattaches invalid ones to
        /// a same-named dataset in the workspace their connection file points to. Each
        /// connection-file path is upgraded and opened once; the three dictionaries, keyed by
        /// workspace path, hold the opened workspace, the ConnectionFile and the legacy flag.
        /// Errors are swallowed per layer and overall, so one broken layer does not stop the rest
        /// and the method never throws.
        /// </summary>
        internal static void RepairDatasources()
        {
            try
            {
                IMxDocument pMxDoc = (IMxDocument)GISquirrelExtension.Application.Document;
                UID pUID = new UIDClass();
                // Filter for get_Layers: with the recursive flag, each map yields every layer
                // implementing IGeoFeatureLayer, including layers nested in group layers.
                pUID.Value = typeof(IGeoFeatureLayer).GUID.ToString("B");
                IContentsView contentsView = pMxDoc.CurrentContentsView;
                ILayer updatedLayer = null;
                int mapCount = pMxDoc.Maps.Count;
                IWorkspace ws = null;
                ConnectionFile cf = null;
                IEnumLayer layers = null;
                IFeatureLayer featureLayer = null;
                Dictionary<string, IWorkspace> wsCache = new Dictionary<string, IWorkspace>();
                Dictionary<string, ConnectionFile> cfCache = new Dictionary<string, ConnectionFile>();
                Dictionary<string, bool> lfCache = new Dictionary<string, bool>();
                bool updatedLegacy;
                for (int i = 0; i < mapCount; i++)
                {
                    layers = pMxDoc.Maps.get_Item(i).get_Layers(pUID, true);
                    while ((updatedLayer = layers.Next()) != null)
                    {
                        featureLayer = updatedLayer as IFeatureLayer;
                        if (featureLayer != null)
                        {
                            try
                            {
                                IDatasetName dsName = (IDatasetName)((IDataLayer2)featureLayer).DataSourceName;
                                updatedLegacy = false;
                                // The non-short-circuit | runs all three lookups, so ws, cf and
                                // updatedLegacy are each loaded from the caches when the path was
                                // seen before. On a miss, Upgrade runs on the file, and only a
                                // result other than Unknown leads to opening and caching. A path
                                // whose file gives Unknown is never cached: cf keeps the null that
                                // a failed TryGetValue leaves, so the layer is skipped below, and
                                // the next layer on that path tries Upgrade again.
                                if ((!wsCache.TryGetValue(dsName.WorkspaceName.PathName, out ws)
                                        | !cfCache.TryGetValue(dsName.WorkspaceName.PathName, out cf)
                                        | !lfCache.TryGetValue(dsName.WorkspaceName.PathName, out updatedLegacy))
                                        && ConnectionFile.Upgrade(dsName.WorkspaceName.PathName, out updatedLegacy) != DatabaseType.Unknown)
                                {
                                    cf = new ConnectionFile(dsName.WorkspaceName.PathName, false);
                                    // The factory type comes from the file's DatabaseType via
                                    // GetWorkspaceType, and the ArcMap window handle is passed as
                                    // the parent window.
                                    ws = ((IWorkspaceFactory)Activator.CreateInstance(GISquirrelUtilities.GetWorkspaceType(cf)))
                                        .OpenFromFile(cf.File, GISquirrelExtension.Application.hWnd);
                                    wsCache.Add(dsName.WorkspaceName.PathName, ws);
                                    cfCache.Add(dsName.WorkspaceName.PathName, cf);
                                    lfCache.Add(dsName.WorkspaceName.PathName, updatedLegacy);
                                }

                                // Only layers whose data source is broken are touched; a valid
                                // layer keeps its feature class even if its connection file was
                                // just upgraded. Datasets are matched by name ignoring case in the
                                // current culture, and the first match wins.
                                if (!featureLayer.Valid && cf != null)
                                {                                   
                                    DbFeatureClass dbFClass = new DbFeatureClass(cf, dsName.Name);
                                    IEnumDataset datasets = ws.get_Datasets(esriDatasetType.esriDTAny);
                                    IDataset updatedDataset;
                                    while ((updatedDataset = datasets.Next()) != null)
                                    {
                                        if (updatedDataset.Name.Equals(dbFClass.Name, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            featureLayer.FeatureClass = (IFeatureClass)updatedDataset;
                                            contentsView.Refresh(featureLayer);
                                            break;
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A null layer gives false; otherwise the Category of the layer's feature class, read
        /// through IDataset, decides.
        /// </summary>
        internal static bool IsGISquirrelLayer(IGeoFeatureLayer fLayer)
        {
            return fLayer != null && IsGISquirrelLayer(((IDataset)fLayer.FeatureClass).Category);
        }

        /// <summary>
        /// True when category equals "&lt;PlugInName&gt; &lt;full name&gt; Feature Class" for any
        /// non-null database full name. The comparison is exact and case-sensitive, so different
        /// spacing or casing is not recognised.
        /// </summary>
        internal static bool IsGISquirrelLayer(string category)
        {
            return ConnectionFile.DatabaseTypeFullnames.Values.Any(fn =>
                fn != null && category == string.Format("{0} {1} Feature Class", Resources.PlugInName, fn)
            );
        }

        /// <summary>
        /// Opens the connection file's workspace and looks for a dataset whose name equals
        /// dbFClass.Name exactly; unlike RepairDatasources, case matters here. The dataset is
        /// wrapped in a feature layer and inserted at the top of the group layer selected in the
        /// table of contents, or at the top of the map when no group layer is selected. When no
        /// dataset matches, the method returns without adding anything or reporting it.
        /// </summary>
        internal static void AddPlugInLayerToMap(IApplication app, DbFeatureClass dbFClass, IGeoFeatureLayer fLayer, bool refresh = true)
        {
            try
            {
                IDataset dataset = null;
                IGeoFeatureLayer featureLayer = null;
                IEnumDataset datasets = ((IWorkspaceFactory)(Activator.CreateInstance(GISquirrelUtilities.GetWorkspaceType(dbFClass.ConnectionFile))))
                                       .OpenFromFile(dbFClass.ConnectionFile.File, 0)
                                       .get_Datasets(esriDatasetType.esriDTAny);

                while ((dataset = datasets.Next()) != null)
                {
                    if (dataset.Name.Equals(dbFClass.Name))
                    {
                        // With a template layer, an IObjectCopy deep copy carries over its
                        // settings and leaves the template itself unchanged; otherwise a new
                        // default feature layer is made.
                        featureLayer = fLayer == null ? new FeatureLayerClass() : (IGeoFeatureLayer)((IObjectCopy)new ObjectCopyClass()).Copy(fLayer);
                        featureLayer.Name = dbFClass.Name;
                        featureLayer.FeatureClass = (IFeatureClass)dataset;
                        featureLayer.Visible = true;

                        try
                        {
                            ESRI.ArcGIS.Carto.IMap map = ArcObjectsUtilitiesClass.Map(app);
                            ESRI.ArcGIS.Carto.IMapLayers maplayers = (ESRI.ArcGIS.Carto.IMapLayers)map;
                            IContentsView contentsView = ((IMxDocument)app.Document).CurrentContentsView;
                            ESRI.ArcGIS.Carto.IGroupLayer groupLayer = contentsView.SelectedItem as ESRI.ArcGIS.Carto.IGroupLayer;
                            if (groupLayer != null)
                            {
                                maplayers.InsertLayerInGroup(groupLayer, featureLayer, true, 0);
                                contentsView.Refresh(null);
                                // The refresh flag only affects the group-layer path, where it
                                // limits the redraw to that group's geography; the top-level path
                                // ignores it.
                                if (refresh)
                                {
                                    ((IActiveView)map).PartialRefresh(esriViewDrawPhase.esriViewGeography, groupLayer, null);
                                }
                            }
                            else
                            {
                                maplayers.InsertLayer(featureLayer, true, 0);
                            }
                        }
                        catch
                        {
                            // A failure while placing the layer is shown to the user and not
                            // rethrown. Failures while opening the workspace or enumerating
                            // datasets reach the outer catch and propagate to the caller.
                            MessageBox.Show(
                                "Failed to add the layer to the map.",
                                Resources.ApplicationName,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error
                            );
                        }

                        break;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Maps a connection file to the COM type of its workspace factory. The first class
        /// deriving directly from GISquirrelWorkspaceFactory whose DatabaseTypeAttribute matches
        /// the file's DatabaseType is created only to read its WorkspaceFactoryTypeID. That CLSID
        /// is turned into a ProgID, and the ProgID into a Type. The method returns null for a null
        /// file, no matching class or no ProgID; callers pass the result straight to
        /// Activator.CreateInstance.
        /// </summary>
        internal static Type GetWorkspaceType(ConnectionFile connFile)
        {
            if (_assemblyTypes == null)
            {
                _assemblyTypes = Assembly.GetExecutingAssembly().GetTypes();
            }
            if (connFile != null)
            {
                Type workspaceFactoryType = _assemblyTypes
                    .Where(t => t.BaseType == typeof(GISquirrelWorkspaceFactory))
                    .Where(t => t.GetCustomAttributes(typeof(DatabaseTypeAttribute), true).Any(a =>
                            ((DatabaseTypeAttribute)a).DbType == connFile.DatabaseType
                        )
                    )
                    .FirstOrDefault();

                if (workspaceFactoryType != null)
                {
                    UID uid = ((GISquirrelWorkspaceFactory)Activator.CreateInstance(workspaceFactoryType)).WorkspaceFactoryTypeID;
                    // UID.Value holds the braced GUID string, which the Guid constructor parses.
                    Guid guid = new Guid(uid.Value.ToString());
                    string progId;
                    GISquirrelUtilities.ProgIDFromCLSID(ref guid, out progId);

                    if (!string.IsNullOrEmpty(progId))
                    {
                        return Type.GetTypeFromProgID(progId);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Collects, in enumeration order, the valid layers that implement IGeoFeatureLayer from
        /// what GetAllMapLayers returns for a null map; a null enumerator gives an empty list.
        /// </summary>
        internal static List<IGeoFeatureLayer> GetAllLayers()
        {
            List<IGeoFeatureLayer> layers = new List<IGeoFeatureLayer>();
            IEnumLayer enumLayers = ArcObjectsUtilitiesClass.GetAllMapLayers(GISquirrelExtension.Application, null);

            if (enumLayers != null)
            {
                ESRI.ArcGIS.Carto.ILayer pLayer;
                while ((pLayer = enumLayers.Next()) != null)
                {
                    if (pLayer.Valid && pLayer is IGeoFeatureLayer)
                    {
                        layers.Add((IGeoFeatureLayer)pLayer);
                    }
                }
            }

            return layers;
        }

        /// <summary>
        /// Same filter as GetAllLayers, with IsGISquirrelLayer added, over the given map or, with
        /// the default null, over what GetAllMapLayers returns for null.
        /// </summary>
        internal static List<IGeoFeatureLayer> GetGISquirrelLayers(IMap map = null)
        {
            List<IGeoFeatureLayer> layers = new List<IGeoFeatureLayer>();
            IEnumLayer enumLayers = ArcObjectsUtilitiesClass.GetAllMapLayers(GISquirrelExtension.Application, map);

            if (enumLayers != null)
            {
                ESRI.ArcGIS.Carto.ILayer pLayer;
                while ((pLayer = enumLayers.Next()) != null)
                {
                    if (pLayer.Valid && pLayer is IGeoFeatureLayer && IsGISquirrelLayer((IGeoFeatureLayer)pLayer))
                    {
                        layers.Add((IGeoFeatureLayer)pLayer);
                    }
                }
            }

            return layers;
        }

        /// <summary>
        /// Returns the add-in's layers whose source table the database reports as updatable, and
        /// adds one message to errors for each rejected layer. Only one connection is open at a
        /// time, and a new one is opened whenever a layer's connection string differs from the
        /// previous layer's. For example, layers on A, A, B, A open three connections. The finally
        /// block closes the last connection even when a check throws. When the enumerator is null,
        /// errors is left as the caller passed it.
        /// </summary>
        internal static List<IGeoFeatureLayer> GetEditableGISquirrelLayers(ref List<string> errors)
        {
            List<IGeoFeatureLayer> layers = new List<IGeoFeatureLayer>();
            IEnumLayer enumLayers = ArcObjectsUtilitiesClass.GetAllMapLayers(GISquirrelExtension.Application, null);

            if (enumLayers != null)
            {
                string currentConnectionString = string.Empty;
                DbBaseClass currDB = null;
                errors = new List<string>();
                DbFeatureClass dbFeatureClass;
                ESRI.ArcGIS.Carto.ILayer pLayer;
                try
                {
                    while ((pLayer = enumLayers.Next()) != null)
                    {
                        if (pLayer.Valid && pLayer is IGeoFeatureLayer && IsGISquirrelLayer((IGeoFeatureLayer)pLayer))
                        {
                            dbFeatureClass = new DbFeatureClass((IGeoFeatureLayer)pLayer);
                            if (dbFeatureClass.ConnectionFile.ConnectionString != currentConnectionString)
                            {
                                if (currDB != null)
                                {
                                    currDB.CloseConnection();
                                }
                                currDB = DbFactory.CreateDb(dbFeatureClass.ConnectionFile);
                                currDB.OpenConnection();
                                currentConnectionString = dbFeatureClass.ConnectionFile.ConnectionString;
                            }

                            string reason = string.Empty;
                            if (!currDB.IsUpdatable(dbFeatureClass.DataSourceSchema, dbFeatureClass.DataSource, ref reason))
                            {
                                errors.Add(string.Format("\n'{0}' is not editable.\nReason: {1}", pLayer.Name, reason));
                            }
                            else
                            {
                                layers.Add((IGeoFeatureLayer)pLayer);
                            }
                        }
                    }
                }
                finally
                {
                    if (currDB != null)
                    {
                        currDB.CloseConnection();
                    }
                }
            }

            return layers;
        }

        /// <summary>
        /// Returns a field name not yet in fields by appending _1, _2 and so on to columnName; for
        /// example, with NAME and NAME_1 present, an Attribute column becomes NAME_2. For Geometry
        /// and Oid columns, an existing field of that same type is accepted and its name returned.
        /// So if SHAPE is a text field but SHAPE_1 is a geometry field, the result is SHAPE_1. A
        /// null or empty name, or null fields, returns columnName unchanged.
        /// </summary>
        internal static string MakeUnique(string columnName, IFields fields, ColumnTypes colType = ColumnTypes.Attribute)
        {
            if (!string.IsNullOrEmpty(columnName) && fields != null)
            {
                int index;
                int counter = 1;
                string uniqueString = columnName;
                while ((index = fields.FindField(uniqueString)) != -1)
                {
                    switch (colType)
                    {
                        case ColumnTypes.Attribute:
                            uniqueString = string.Format("{0}_{1}", columnName, counter++);
                            break;
                        case ColumnTypes.Geometry:
                            if (fields.get_Field(index).Type != esriFieldType.esriFieldTypeGeometry)
                            {
                                uniqueString = string.Format("{0}_{1}", columnName, counter++);
                            }
                            else
                            {
                                return uniqueString;
                            }
                            break;
                        case ColumnTypes.Oid:
                            if (fields.get_Field(index).Type != esriFieldType.esriFieldTypeOID)
                            {
                                uniqueString = string.Format("{0}_{1}", columnName, counter++);
                            }
                            else
                            {
                                return uniqueString;
                            }
                            break;
                        default:
                            break;
                    }
                }
                return uniqueString;
            }
            return columnName;
        }

        /// <summary>
        /// Extension that gives a path for a workspace: its PathName when set, otherwise the
        /// DATABASE connection property matched ignoring case, otherwise an empty string, which is
        /// also the result for a null workspace.
        /// </summary>
        internal static string PathName(this IWorkspace ws)
        {
            if (ws != null)
            {
                if (!string.IsNullOrEmpty(ws.PathName))
                {
                    return ws.PathName;
                }
                else if (ws.ConnectionProperties != null)
                {
                    object keys, values;
                    ws.ConnectionProperties.GetAllProperties(out keys, out values);
                    // GetAllProperties returns names and values as parallel arrays in object
                    // slots, so index i of one belongs to index i of the other.
                    string[] propNames = (string[])keys;
                    object[] propValues = (object[])values;
                    if (propNames != null && propNames.Any())
                    {
                        for (int i = 0; i < propNames.Length; i++)
                        {
                            if (string.Equals(propNames[i], "DATABASE", StringComparison.CurrentCultureIgnoreCase))
                            {
                                return propValues[i].ToString();
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Makes sure the database has the metadata and domains tables, asking before creating each
        /// one unless showMsg is false, in which case missing tables are created without asking.
        /// Returns false when the user declines; a failure during creation rolls back and rethrows.
        /// The connection is opened if needed and is closed at the end only if it was closed on
        /// entry, so a caller's open connection stays open.
        /// </summary>
        internal static bool CheckMetadataTable(DbBaseClass db, bool showMsg = true)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }
            var connState = db.ConnectionState;
            bool metadataInvalid = false;
            try
            {
                // ConnectionState is a flags enum, so the bit test treats Open combined with
                // another flag as already open.
                if ((connState & ConnectionState.Open) != ConnectionState.Open)
                {
                    db.OpenConnection();
                }

                if (db.HasMetadataTable())
                {
                    // When the metadata table exists, CreateMetadataTableOgc(true) is still called
                    // before the domains check, and a missing domains table is then created on its
                    // own, outside a transaction.
                    db.CreateMetadataTableOgc(true);

                    if (!db.HasDomainsTable())
                    {
                        if (!showMsg || MessageBox.Show(
                                string.Format("A table named {0} is required in the database to support attribute domains.\n\nWould you like this table to be created now?",
                                    db.QualifyTableName(db.DomainsTableSchema, db.DomainsTableName, true)
                                ),
                                Resources.ApplicationName,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question
                            ) == MessageBoxResult.Yes)
                        {
                            db.OpenConnection();
                            db.CreateDomainsTable();
                        }
                        else
                        {
                            metadataInvalid = true;
                        }
                    }
                }
                else
                {
                    if (!showMsg || MessageBox.Show(
                            string.Format("A table named {0} is required in the database to enable layers to be imported to the database.\n\nWould you like this table to be created now?",
                                db.QualifyTableName(db.FeatureClassTableSchema, db.FeatureClassTableName, true)
                            ),
                            Resources.ApplicationName,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question
                        ) == MessageBoxResult.Yes)
                    {
                        db.OpenConnection();
                        // Both creations run inside one ReadCommitted transaction that is rolled
                        // back if either step throws; the domains table is created here only when
                        // it is missing.
                        db.BeginTransaction(IsolationLevel.ReadCommitted, false);
                        try
                        {
                            db.CreateMetadataTable();
                            if (!db.HasDomainsTable())
                            {
                                db.CreateDomainsTable();
                            }
                            db.CommitTransaction();
                        }
                        catch
                        {
                            db.RollbackTransaction();
                            metadataInvalid = true;
                            throw;
                        }
                    }
                    else
                    {
                        metadataInvalid = true;
                    }
                }

                return !metadataInvalid;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Closes only what this method opened: a connection that was Closed on entry and
                // is not Closed now.
                if (connState == ConnectionState.Closed && db != null && db.ConnectionState != ConnectionState.Closed)
                {
                    db.CloseConnection();
                }
            }
        }
    }
}

using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Seldanix.GISquirrel.Properties;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// View model behind the feature class dialog for new, edit and import modes. It validates
    /// entries through IDataErrorInfo and hands the result back through
    /// CloseFeatureClassWindowEvent; the caller does the actual create or update.
    /// </summary>
    [ComVisible(false)]
    class FeatureClassEditViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        // ------------------------------------------------------------------------------------------------
        #region Fields and Members
        // ------------------------------------------------------------------------------------------------

        private IApplication _app;
        /// <summary>
        /// Cache of available layer names for import.
        /// </summary>
        private List<string> _layers = new List<string>();        // List of layers names that can be used for import
        /// <summary>
        /// Cache of available import method labels.
        /// </summary>
        private List<string> _importMethods = new List<string>(); // List of import methods if user is importing a layer
        /// <summary>
        /// Filled lazily by GeometryTypes; GetGeometryType replaces it with a one-item list when
        /// the table's type is fixed.
        /// </summary>
        private List<esriGeometryType> _geometryTypes = new List<esriGeometryType>();
        /// <summary>
        /// The feature class being built or edited. Properties on this view model read and write it
        /// directly, and it is the object passed out on OK.
        /// </summary>
        DbFeatureClass _dbFeatureClass = new DbFeatureClass();
        /// <summary>
        /// Set only through the Layer setter, which ignores null.
        /// </summary>
        private IGeoFeatureLayer _layer = null;
        /// <summary>
        /// Defaults to the enum's zero value until ImportMethods or ImportMethod sets it.
        /// </summary>
        private ImportMethodEnum _importMethod;
        private bool _addLayerToMap = true;
        private bool _showTableDetails;
        /// <summary>
        /// Empty for new and import; in edit mode it lets the name check accept the unchanged name.
        /// </summary>
        private string _originalFeatureClassName = string.Empty;
        WindowType _windowType;
        /// <summary>
        /// Loaded lazily by DbSchemas. It is reset to null whenever the connection changes so the
        /// next read queries the new database.
        /// </summary>
        private DataTable _dbSchemas;
        private DataTable _dbTables;
        private DataTable _dbColumns;
        /// <summary>
        /// Rows of _dbColumns marked as Id columns, ordered by INDEX_TYPE; the first row becomes
        /// the default ID column.
        /// </summary>
        private DataView _idColumns;
        /// <summary>
        /// Rows of _dbColumns marked as geometry columns; the first row becomes the default
        /// geometry column.
        /// </summary>
        private DataView _geomColumns;
        // Save the geometry type for the table selected to avoid queries to the DB all the time.
        Dictionary<string, esriGeometryType> _checkedGeometryType = new Dictionary<string, esriGeometryType>();
        /// <summary>
        /// Caches spatial references by "schema.table.column", built the same way as for
        /// _checkedGeometryType, so a table is only queried once per dialog.
        /// </summary>
        Dictionary<string, ISpatialReference> _checkedSrid = new Dictionary<string, ISpatialReference>();

        /// <summary>
        /// Null until a connection passes the metadata check; several members dereference it
        /// without a null test.
        /// </summary>
        private DbBaseClass _db; // Object of a class derived from DbBaseClass
        private SqlScriptWindow _sqlScriptWindow;
        private SqlScriptViewModel _sqlScriptWindowViewModel;
        /// <summary>
        /// Lazily loaded list of dataset names. It is reset to null when the connection changes so
        /// names from the old database are not checked.
        /// </summary>
        private List<string> _existingFeatureClassNames = null;

        // Define an event for ending the view
        internal delegate void CloseFeatureClassWindowEventEventHandler(DbFeatureClass dbFClass, string originalFeatureClassName,
            IGeoFeatureLayer layer, bool addLayerToMap, ImportMethodEnum importMethod);
        /// <summary>
        /// Raised once on OK or Cancel. Cancel passes null for the feature class, so handlers must
        /// treat null as "nothing to do".
        /// </summary>
        internal event CloseFeatureClassWindowEventEventHandler CloseFeatureClassWindowEvent;

        /// <summary>
        /// Constructor for new feature class and import modes; connFile, when given, takes
        /// precedence over the last used connection file.
        /// </summary>
        internal FeatureClassEditViewModel(IApplication application, WindowType windowType, string connFile = null)
        {
            _app = application;

            // Adding to the map only makes sense when the host is ArcMap.
            _addLayerToMap = _app is IMxApplication;
            _windowType = windowType;
            _showTableDetails = true;
            // SetDefaults may throw when neither the saved connection nor a newly picked one can
            // be opened; construction then fails.
            SetDefaults(windowType, connFile);
        }

        /// <summary>
        /// Constructor for edit mode. The connection comes from the feature class itself, and the
        /// table's columns, geometry type and SRID are loaded at once.
        /// </summary>
        internal FeatureClassEditViewModel(IApplication application, DbFeatureClass featureClass)
        {
            _app = application;

            _addLayerToMap = _app is IMxApplication;
            _windowType = WindowType.EditFeatureClass;
            _dbFeatureClass = featureClass;
            // Kept so renaming checks can tell the unchanged name apart from a clash with another
            // dataset.
            _originalFeatureClassName = featureClass.UnqualifiedName;
            _db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
            _showTableDetails = true;
            // Queries the database immediately, so the connection in featureClass must be
            // reachable or construction throws.
            RefreshTableColumns();
        }

        /// <summary>
        /// Picks a starting connection and spatial reference for the dialog. The explicit connFile
        /// is tried first, then the last used file from settings; a missing file is silently
        /// skipped.
        /// </summary>
        private void SetDefaults(WindowType windowType, string connFile = null)
        {
            try
            {
                DbBaseClass dbTemp = null;
                // An empty string is treated as "not given" in both sources.
                string connectionFileName = !string.IsNullOrEmpty(connFile) ? connFile :
                    (!string.IsNullOrEmpty(Properties.Settings.Default.LastUsedConnectionFile) ? Properties.Settings.Default.LastUsedConnectionFile : null);
                if (!string.IsNullOrEmpty(connectionFileName) && File.Exists(connectionFileName))
                {
                    ConnectionFile connFileTemp = new ConnectionFile(connectionFileName, false);
                    dbTemp = DbFactory.CreateDb(connFileTemp);
                    try
                    {
                        // Only a connection whose metadata table checks out becomes _db. If the
                        // check returns false without throwing, _db stays null and no prompt
                        // appears.
                        if (GISquirrelUtilities.CheckMetadataTable(dbTemp, true))
                        {
                            _db = dbTemp;
                            _dbFeatureClass.ConnectionFile = connFileTemp;
                        }
                    }
                    catch
                    {
                        // Let the user select another database connection
                        NewDatabase();
                        if (_db != null)
                        {
                            try
                            {
                                // Opening and closing at once only proves the newly chosen
                                // connection works, so a bad connection fails here rather than
                                // later in a getter.
                                _db.OpenConnection();
                                _db.CloseConnection();
                            }
                            catch (Exception e)
                            {
                                throw new Exception(string.Format("Failed to open database connection. Server returned the following error:\n\n{0}" +
                                    "\n\nPlease use Feature Class Admin to check the connection information.", e.Message));
                            }
                        }
                        else
                        {
                            throw new Exception("Failed to open database connection. Please use Feature Class Admin to check the connection information.");
                        }
                    }
                }

                // Import leaves the coordinate system unknown until a layer is chosen, because the
                // Layer setter takes it from the layer.
                if (windowType == WindowType.ImportLayer)
                {
                    if (_db != null)
                    {
                        // With no layer chosen yet, FindIdColumnName returns an empty string.
                        _dbFeatureClass.IdColumn = FindIdColumnName();
                        _dbFeatureClass.GeometryColumn = _db.GeometryColumnName;
                    }
                    _dbFeatureClass.SpatialReference = new UnknownCoordinateSystemClass();
                }
                else
                {
                    // New feature classes default to the map's coordinate system, or unknown when
                    // the map has none with a factory code.
                    _dbFeatureClass.SpatialReference = GetSpatialReferenceOfMap();
                    OnPropertyChanged("SpatialReference");
                }
                if (_dbFeatureClass.UserDefaultSchema != null)
                {
                    // When a user default schema exists, the global default is used as the
                    // starting schema.
                    _dbFeatureClass.DataSourceSchema = _dbFeatureClass.GlobalDefaultSchema;
                    OnPropertyChanged("DbTables");
                }
            }
            catch
            {
                // Rethrows with the original stack so the caller sees why the dialog could not
                // start.
                throw;
            }
        }

        /// <summary>
        /// Property to determin if the window is being used to import a layer
        /// </summary>
        public bool IsImporting
        {
            get { return _windowType == WindowType.ImportLayer; }
        }

        /// <summary>
        /// When editing a table, we don't want to let people change the geometry properties or else table definitions would change and we would have
        /// to change table records.  Instead, if someone wants to change a geometry property of something there they can just recreate a new table and
        /// import (which is really the only reason they would want to do this), and this will recreate the appropriate table and records.
        /// </summary>
        public bool CanEditGeometryProperties
        {
            // Import and new modes allow geometry changes; only edit mode locks them.
            get { return _windowType != WindowType.EditFeatureClass; }
        }

        /// <summary>
        /// Property to determine if the user can select a layer based on all layers in the map (if the window is being used to import a new layer)
        /// </summary>
        public bool ShowTableDetails
        {
            get { return _showTableDetails; }
            set { _showTableDetails = value; }
        }

        /// <summary>
        /// Property to determine what to label window title.
        /// </summary>
        public override string WindowTitle
        {
            get 
            {
                switch (_windowType)
                {
                    case WindowType.EditFeatureClass:
                        return "Edit Feature Class";
                    case WindowType.ImportLayer:
                        return "Import Feature Class";
                    case WindowType.NewFeatureClass:
                        return "New Feature Class";
                    default:
                        return "Feature Class";
                }
            }
        }

        /// <summary>
        /// Command when user push the Ok Button.  This method saves all the updated information from users
        /// for a new feature class or updated information on a new feature class.
        /// </summary>
        public ICommand OkCommand
        {
            get
            {
                // A new RelayCommand is built on each read. The can-execute check reruns Error,
                // which may query the database.
                return new RelayCommand(param =>
                {
                    try
                    {
                        // A fresh database object is used so the data source type is read from the
                        // connection in the feature class, which may differ from _db.
                        DbBaseClass db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
                        db.OpenConnection();
                        _dbFeatureClass.DataSourceType = db.GetDataSourceType(_dbFeatureClass);
                        db.CloseConnection();
                        Settings.Default.Save();
                    }
                    catch (Exception e)
                    {
                        // On failure the error is shown but the window still closes with the
                        // feature class, so the caller receives it with DataSourceType unchanged.
                        MessageBox.Show("Server responded with an error: " + e.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    // Raised on both success and failure of the lookup above.
                    CloseFeatureClassWindowEvent?.Invoke(_dbFeatureClass, _originalFeatureClassName, _layer, _addLayerToMap, _importMethod);
                },
                // If there is an error with the connection file, schema parameter, or the feature class, disable the OK button
                param => string.IsNullOrEmpty(this.Error));
            }
        }

        /// <summary>
        /// Command when user pushes the Cancel button
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    // Null feature class and names signal cancel to the handler.
                    CloseFeatureClassWindowEvent?.Invoke(null, null, null, false, ImportMethodEnum.AllFeatures);
                });
            }
        }

        /// <summary>
        /// Property of the feature class name.  This is the name of the "table name" for the feature class in the db
        /// </summary>
        public string FeatureClassName
        {
            get { return _dbFeatureClass.UnqualifiedName; }
            // The setter writes Name while the getter reads UnqualifiedName, so a qualified value
            // reads back without its qualifier.
            set { _dbFeatureClass.Name = value; }
        }

        // Property for the feature class's editing group
        public string EditingGroup
        {
            get { return _dbFeatureClass.EditingGroup; }
            set { _dbFeatureClass.EditingGroup = value; }
        }

        /// <summary>
        /// List of geometry types for the combo box
        /// </summary>
        public List<esriGeometryType> GeometryTypes
        {
            get
            {
                // Filled only when empty, so a one-item list set by GetGeometryType is kept.
                if (_geometryTypes.Count == 0)
                {
                    _geometryTypes.Add(esriGeometryType.esriGeometryPoint);
                    _geometryTypes.Add(esriGeometryType.esriGeometryPolyline);
                    _geometryTypes.Add(esriGeometryType.esriGeometryMultipoint);
                    _geometryTypes.Add(esriGeometryType.esriGeometryPolygon);
                }
                return _geometryTypes;
            }
        }

        /// <summary>
        /// The geometry type chosen for the feature class
        /// </summary>
        public esriGeometryType GeometryType
        {
            get { return _dbFeatureClass.GeometryType; }
            set { _dbFeatureClass.GeometryType = value; }
        }

        /// <summary>
        /// List of layers can be imported from a GIS Squirrel's supported databases
        /// </summary>
        public List<IGeoFeatureLayer> Layers
        {
            // Rebuilt from the map on every read, and only valid geo feature layers are offered.
            get
            {
                // Find valid feature layers in the map's layers and add them to the list
                List<IGeoFeatureLayer> layers = new List<IGeoFeatureLayer>();
                IEnumLayer mapLayers = ArcObjectsUtilitiesClass.GetAllMapLayers(_app, null);
                if (mapLayers != null)
                {
                    ILayer layer;
                    while ((layer = mapLayers.Next()) != null)
                    {
                        if (layer.Valid && layer is IGeoFeatureLayer)
                        {
                            layers.Add((IGeoFeatureLayer)layer);
                        }
                    }
                }
                // With exactly one candidate the layer is chosen automatically, which also fills
                // names, ID column and spatial reference through the setter.
                if (layers?.Count == 1) Layer = layers[0];
                return layers;
            }
        }

        // The selected layer
        public IGeoFeatureLayer Layer
        {
            get { return _layer; }
            // A null value is ignored, so once chosen the layer cannot be cleared.
            set 
            {
                if (value != null) 
                {
                    _layer = value;
                    // Taken from the layer first; a layer without a built-in factory code gets an
                    // unknown coordinate system.
                    _dbFeatureClass.SpatialReference = GetSpatialReferenceOfLayer(_layer);
                    if(_db != null)
                    {
                        // For a layer that already comes from GISquirrel, its own data source and
                        // name are reused. Other layers use the layer name for both.
                        if (GISquirrelUtilities.IsGISquirrelLayer(_layer))
                        {
                            DbFeatureClass dbFc = new DbFeatureClass(_layer);
                            // The table name is formatted for the target database only when a
                            // connection exists; otherwise the raw name is kept until
                            // OpenDatabaseCommand or NewDatabase formats it.
                            _dbFeatureClass.DataSource = _db.FormatTableName(dbFc.DataSource, true);
                            _dbFeatureClass.Name = dbFc.UnqualifiedName;
                        }
                        else
                        {
                            _dbFeatureClass.DataSource = _db.FormatTableName(_layer.Name, true);
                            _dbFeatureClass.Name = _layer.Name;
                        }
                        // Must follow the _layer assignment because FindIdColumnName reads the
                        // layer's fields.
                        _dbFeatureClass.IdColumn = FindIdColumnName();

                    }
                    else
                    {
                        if (GISquirrelUtilities.IsGISquirrelLayer(_layer))
                        {
                            DbFeatureClass dbFc = new DbFeatureClass(_layer);
                            _dbFeatureClass.DataSource = dbFc.DataSource;
                            _dbFeatureClass.Name = dbFc.UnqualifiedName;
                        }
                        else
                        {
                            _dbFeatureClass.DataSource = _layer.Name;
                            _dbFeatureClass.Name = _layer.Name;
                        }
                    }
                    // The import keeps the source layer's shape type.
                    _dbFeatureClass.GeometryType = _layer.FeatureClass.ShapeType;
                    // Falls back to the first listed spatial reference only when none is set.
                    // GetSpatialReferenceOfLayer never returns null, so this only matters if that
                    // changes.
                    if (SpatialReference == null && SpatialReferences.Count > 0)
                        SpatialReference = SpatialReferences[0];
                    OnPropertyChanged("SpatialReferences");
                    OnPropertyChanged("SpatialReference");
                    OnPropertyChanged("ImportMethods");
                    OnPropertyChanged("Database");
                    OnPropertyChanged("DataSource");
                    OnPropertyChanged("FeatureClassName");
                    OnPropertyChanged("IdColumn");
                    OnPropertyChanged("GeometryColumn");
                }
            }
        }

        /// <summary>
        /// List of possible import methods for importing a layer
        /// </summary>
        public List<string> ImportMethods
        {
            get
            {
                // The labels here must match the strings ImportMethod compares against.
                List<string> methods = new List<string>();
                methods.Add("All features");
                if (_layer == null)
                {
                    // With no layer yet, both choices are offered.
                    methods.Add("Selected features");
                }
                else
                {
                    // Selected features is offered only when the layer has a selection, and is
                    // then made the default; otherwise all features is chosen.
                    if(((IFeatureSelection)_layer).SelectionSet.Count > 0)
                    {
                        methods.Add("Selected features");
                        _importMethod = ImportMethodEnum.SelectedFeatures;
                        OnPropertyChanged("ImportMethod");
                    }
                    else
                    {
                        _importMethod = ImportMethodEnum.AllFeatures;
                        OnPropertyChanged("ImportMethod");
                    }
                }
                return methods;
            }
        }

        /// <summary>
        /// Determine what import method (of a selection of features or all the features in the layer) the user wants
        /// </summary>
        public string ImportMethod
        {
            // The getter and setter map between the enum and the display labels; any label other
            // than "Selected features" means all features.
            get { return _importMethod == ImportMethodEnum.SelectedFeatures ? "Selected features" : "All features"; }
            set
            {
                if (value == "Selected features")
                {
                    _importMethod = ImportMethodEnum.SelectedFeatures;
                    return;
                }
                _importMethod = ImportMethodEnum.AllFeatures;
            }
        }

        /// <summary>
        /// The list of valid spatial references for an feature class
        /// </summary>
        public List<ISpatialReference> SpatialReferences
        {
            // The list is shared through ASSpatialReferences; its first entry also counts as the
            // default in CanSelectSpatialReference.
            get { return ASSpatialReferences.SpatialReferences; }
        }

        /// <summary>
        /// Selected SRID
        /// </summary>
        public ISpatialReference SpatialReference
        {
            get { return _dbFeatureClass.SpatialReference; }
            set 
            {
                if (value != null)
                {
                    // The value is rebuilt from its factory code so the feature class holds its
                    // own object, separate from any list entry. A custom system with code 0 would
                    // be passed as 0 here.
                    _dbFeatureClass.SpatialReference = ArcObjectsUtilitiesClass.CreateSpatialReference(value.FactoryCode);
                }
                else
                    _dbFeatureClass.SpatialReference = value;
            }
        }

        /// <summary>
        /// Delegate when the user pushes the "..." button to launch a spatial reference dialog
        /// </summary>
        public ICommand BrowseSpatialReferenceCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    try
                    {
                        ISpatialReferenceDialog spatialReferenceDialog = new SpatialReferenceDialogClass();
                        // Returns null when the dialog yields no spatial reference.
                        ISpatialReference3 spatialReference = spatialReferenceDialog.DoModalCreate(true, false, false, _app.hWnd) as ISpatialReference3;
                        if (spatialReference != null)
                        {
                            // A factory code of 0 means a custom system that cannot be rebuilt by
                            // code, so the choice falls back to unknown.
                            if (spatialReference.FactoryCode == 0)
                            {
                                MessageBox.Show(string.Format("'{0}' is not a built-in ArcGIS coordinate system.", spatialReference.Name),
                                    Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                                // No property change is raised on this path, so the view may keep
                                // showing the old value.
                                this.SpatialReference = new UnknownCoordinateSystemClass();
                            }
                            else
                            {
                                this.SpatialReference = spatialReference;
                                OnPropertyChanged("SpatialReference");
                            }
                        }
                    }
                    catch { }   // User pushed cancel ... ignore
                },
                // If the coordinate system is fixed (i.e. we're editing an existing feature class), disable this button
                param => { return CanSelectSpatialReference; });
            }
        }

        /// <summary>
        /// Whether the user can select a spatial reference
        /// </summary>
        public bool CanSelectSpatialReference
        {
            // This should also appear grayed out if it's an imported layer and SpatialReference is already set to the one we're using (or appears by default anyway)
            get { return _windowType == WindowType.ImportLayer ? SpatialReference == null || SpatialReferences?.IndexOf(SpatialReference) == 0 : CanEditGeometryProperties; }
        }

        /// <summary>
        /// Get the spatial reference of geoFeatureLayer
        /// </summary>
        /// <param name="geoFeatureLayer">Layer to get the spatial reference of</param>
        /// <returns>The spatial reference of the layer or an arc object unknown coordinate system class of the layer</returns>
        private ISpatialReference GetSpatialReferenceOfLayer(IGeoFeatureLayer geoFeatureLayer)
        {
            // The layer's own spatial reference is not stored; it is rebuilt from its factory
            // code, and code 0 or null yields an unknown coordinate system.
            ISpatialReference spatialReference = null;
            spatialReference = ((IGeoDataset)geoFeatureLayer.FeatureClass).SpatialReference;
            if (spatialReference != null && spatialReference.FactoryCode != 0)
                return ArcObjectsUtilitiesClass.CreateSpatialReference(spatialReference.FactoryCode);
            return new UnknownCoordinateSystemClass();
        }

        /// <summary>
        /// Get the spatial reference of the map
        /// </summary>
        /// <returns>The spatial reference of the map or an arc object unknown coordinate system class of the map</returns>
        private ISpatialReference GetSpatialReferenceOfMap()
        {
            // Same rule as for layers: null map, null reference or factory code 0 gives unknown.
            ISpatialReference spatialReference = null;
            IMap map = ArcObjectsUtilitiesClass.Map(_app);
            if (map != null)
            {
                spatialReference = map.SpatialReference;
            }
            if (spatialReference != null && spatialReference.FactoryCode != 0)
                return ArcObjectsUtilitiesClass.CreateSpatialReference(spatialReference.FactoryCode);
            return new UnknownCoordinateSystemClass();
        }

        /// <summary>
        /// The database selected for the layer
        /// </summary>
        public string Database
        {
            // Throws when no connection file has been set.
            get { return _dbFeatureClass.ConnectionFile.File; }
        }

        /// <summary>
        /// Delegate when the user wants to open a new connection file
        /// </summary>
        public ICommand OpenDatabaseCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    // Get the connection file path to the database
                    OpenFileDialog dialog = new OpenFileDialog();
                    // "Document" is only the initial file name shown in the dialog.
                    dialog.FileName = "Document";
                    dialog.DefaultExt = string.Format(".{0}", Properties.Resources.FileExtension);
                    dialog.Filter = string.Format("Connection files (*.{0})|*.{0}", Properties.Resources.FileExtension);
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.LastUsedConnectionFile))
                        dialog.InitialDirectory = System.IO.Path.GetDirectoryName(Properties.Settings.Default.LastUsedConnectionFile);
                    // ShowDialog returns a nullable bool; false and null both mean no file was
                    // chosen.
                    if (dialog.ShowDialog().Value)
                    {
                        // The connection and _db are replaced before the metadata check, so a
                        // failed check still leaves the new connection in place while the settings
                        // stay unchanged.
                        _dbFeatureClass.ConnectionFile = new ConnectionFile(dialog.FileName, false);
                        _db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
                        if (GISquirrelUtilities.CheckMetadataTable(_db, true))
                        {
                            _dbFeatureClass.DataSourceSchema = _dbFeatureClass.UserDefaultSchema;
                            Properties.Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), _dbFeatureClass.ConnectionFile.DatabaseType);
                            Properties.Settings.Default.LastUsedConnectionFile = _dbFeatureClass.ConnectionFile.File;
                            Properties.Settings.Default.Save();
                            // Cached schemas and names belong to the previous database and must be
                            // dropped before notifying.
                            _dbSchemas = null;
                            _existingFeatureClassNames = null;
                            OnPropertyChanged("Database");
                            OnPropertyChanged("DbSchemas");
                            OnPropertyChanged("DataSourceSchema");
                            if (_windowType == WindowType.ImportLayer && !string.IsNullOrEmpty(this.DataSource))
                            {
                                // Reformats the existing table name for the new database's naming
                                // rules.
                                DataSource = _db.FormatTableName(DataSource, true);
                            }
                            OnPropertyChanged("DataSource");
                            OnPropertyChanged("DbTables");
                            // Reloads columns for the current schema and table on the new
                            // connection; throws if the query fails.
                            RefreshTableColumns();
                            OnPropertyChanged("FeatureClassName");
                        }
                    }
                },
                null);
            }
        }

        /// <summary>
        /// Lets the user pick a database type and then a connection, and resets cached data the
        /// same way OpenDatabaseCommand does. Unlike that command it does not check the metadata
        /// table or save settings.
        /// </summary>
        private void NewDatabase()
        {
            DatabaseType dbType = SelectDatabase.GetDatabaseType(_app, _window, _windowHandle);
            // Unknown means the user backed out of the type choice.
            if (dbType != DatabaseType.Unknown)
            {
                ConnectionFile connFile = SelectDatabase.GetDatabaseConnection(_app, dbType, _window, _windowHandle, null, null);
                if (connFile != null)
                {
                    _dbFeatureClass.ConnectionFile = connFile;
                    _db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
                    _dbSchemas = null;
                    _existingFeatureClassNames = null;
                    OnPropertyChanged("Database");
                    OnPropertyChanged("DbSchemas");
                    OnPropertyChanged("DataSourceSchema");
                    if (_windowType == WindowType.ImportLayer && !string.IsNullOrEmpty(this.DataSource))
                    {
                        DataSource = _db.FormatTableName(DataSource, true);
                    }
                    OnPropertyChanged("DataSource");
                    OnPropertyChanged("DbTables");
                    RefreshTableColumns();
                    OnPropertyChanged("FeatureClassName");
                }
            }
        }

        #endregion
        // ------------------------------------------------------------------------------------------------
        #region Database getters and setters
        // ------------------------------------------------------------------------------------------------

        public WindowType FeatureClassWindowType
        {
            get { return _windowType; }
        }

        /// <summary>
        /// The schemas for a given database (use GetSchemas() in DbBaseClass as a dta table)
        /// </summary>
        public DataTable DbSchemas
        {
            // Loaded once per connection and cached until the connection changes.
            get 
            {
                if (_dbSchemas == null)
                {
                    try
                    {
                        // Throws a null reference when _db is null; the empty catch then leaves
                        // _dbSchemas null.
                        _db.OpenConnection();
                        _dbSchemas = _db.GetSchemas();
                        _db.CloseConnection();
                        // Sorted by the first column for display; DataSourceSchema's Rows.Find
                        // depends on the table's primary key, not on this sort.
                        _dbSchemas.DefaultView.Sort = _dbSchemas.Columns[0].ColumnName;
                        if (string.IsNullOrEmpty(this.DataSourceSchema))
                        {
                            // Defaults the schema to the user's default schema only when the
                            // database actually lists it.
                            if (_dbSchemas != null && _dbSchemas.AsEnumerable().Any(r => !r.IsNull("SCHEMA_NAME") && string.Equals(r.Field<string>("SCHEMA_NAME"), _db.UserDefaultSchema)))
                            {
                                DataSourceSchema = _db.UserDefaultSchema;
                            }
                        }
                    }
                    catch { }
                }
                return _dbSchemas; 
            }
        }

        /// <summary>
        /// The available tables for a given schema(use GetTables() in DbBaseClass as a dta table)
        /// </summary>
        public DataTable DbTables
        {
            // Not cached: every read queries the database for the current schema, so each DbTables
            // notification costs a round trip.
            get 
            {
                if (_dbFeatureClass.ConnectionFile != null)
                {
                    _db.OpenConnection();
                    _dbTables = _db.GetTables(_dbFeatureClass.DataSourceSchema);
                    _db.CloseConnection();
                    _dbTables.DefaultView.Sort = _dbTables.Columns[0].ColumnName;
                    return _dbTables; 
                }
                return null;
            }
        }

        /// <summary>
        /// Column information for a table (use GetColumns() in DbBaseClass as a dta table)
        /// </summary>
        public DataView GeometryColumns
        {
            get { return _geomColumns; }
        }

        /// <summary>
        /// Column information for a table (use GetColumns() in DbBaseClass as a dta table)
        /// </summary>
        public DataView IdColumns
        {
            get { return _idColumns; }
        }

        /// <summary>
        /// A particular schema
        /// </summary>
        public string DataSourceSchema
        {
            get { return _dbFeatureClass.DataSourceSchema; }
            set
            {
                // Only a value found in _dbSchemas is accepted, and the stored name comes from
                // that row's SCHEMA_NAME. This needs DbSchemas to have been loaded, or _dbSchemas
                // is null.
                if (!string.Equals(_dbFeatureClass.DataSourceSchema, value))
                {
                    DataRow dr = _dbSchemas.Rows.Find(value);
                    if (dr != null)
                    {
                        _dbFeatureClass.DataSourceSchema = dr.Field<string>("SCHEMA_NAME");
                        OnPropertyChanged("DbTables");
                        if (_windowType == WindowType.ImportLayer) OnPropertyChanged("DataSource");
                        // Notified because the LUT schema may depend on the chosen schema.
                        OnPropertyChanged("LutSchema");
                    }
                }
            }
        }

        /// <summary>
        /// A particular table in a schema
        /// </summary>
        public string DataSource
        {
            get { return _dbFeatureClass.DataSource; }
            set 
            { 
                _dbFeatureClass.DataSource = value;
                // Raised from inside the setter so an import-side handler can reformat the value.
                OnPropertyChanged("DataSource");       // Allow the import code to do some formatting for database and window consistency
                if (_windowType == WindowType.ImportLayer)
                    OnPropertyChanged("DataSourceSchema");  // The import code may fix the schema too.
                // Choosing a table reloads its ID and geometry columns, which may overwrite
                // IdColumn and GeometryColumn.
                RefreshTableColumns();
                // The table name becomes the feature class name only while no name is set.
                if (string.IsNullOrEmpty(_dbFeatureClass.Name))
                {
                    _dbFeatureClass.Name = value;
                    OnPropertyChanged("FeatureClassName");
                }
            }
        }

        /// <summary>
        /// The ID column for a table
        /// </summary>
        public string IdColumn
        {
            get { return _dbFeatureClass.IdColumn; }
            set { _dbFeatureClass.IdColumn = value; }
        }

        /// <summary>
        /// The geometry column for a table
        /// </summary>
        public string GeometryColumn
        {
            get { return _dbFeatureClass.GeometryColumn; }
            set 
            { 
                _dbFeatureClass.GeometryColumn = value;
                // Outside import mode this also reads the column's geometry type from the
                // database.
                GetGeometryType(value);
            }
        }

        /// <summary>
        /// Property to hold the LUT schema.
        /// </summary>
        public string LutSchema
        {
            get { return _dbFeatureClass.LutSchema; }
            set { _dbFeatureClass.LutSchema = value; }
        }

        #endregion
        // ------------------------------------------------------------------------------------------------
        #region Sql stuff
        // ------------------------------------------------------------------------------------------------

        /// <summary>
        /// Command for the delegate when a user wants to either make a new, or make edits to an SQL view
        /// </summary>
        public ICommand CreateSqlCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    if (_app != null)
                    {
                        try
                        {
                            ArcObjectsUtilitiesClass.ShowWaitCursor();
                            _sqlScriptWindow = new SqlScriptWindow();
                            // Passed by ref, so the script dialog can replace _dbFeatureClass with
                            // a new object.
                            _sqlScriptWindowViewModel = new SqlScriptViewModel(_app, ref _dbFeatureClass);
                            _sqlScriptWindowViewModel.CloseSQLScriptWindowEvent += new SqlScriptViewModel.CloseSQLScriptWindowEventEventHandler(CloseSqlScriptWindow);
                            _sqlScriptWindow.DataContext = _sqlScriptWindowViewModel;
                            // For an existing view, the schema and view name are locked.
                            if (!_sqlScriptWindowViewModel.IsNewView)
                            {
                                _sqlScriptWindow.ComboBoxSchema.IsEnabled = false;
                                _sqlScriptWindow.TextBoxViewName.IsEnabled = false;
                            }
                            // Make the application the owner of the script window
                            WindowInteropHelper windowHelper = new WindowInteropHelper(_sqlScriptWindow);
                            // The ArcGIS main window becomes the native owner, then the WPF owner
                            // is set to this dialog so the script window stays above it.
                            windowHelper.Owner = new IntPtr(_app.hWnd);
                            _sqlScriptWindow.Owner = _window;
                            _sqlScriptWindow.ShowDialog();
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message);
                        }
                    }
                },
                null);
            }
        }

        /// <summary>
        /// On closing the script window, reload the database information to see if there are new tables for the user to select.
        /// </summary>
        /// <param name="dbFClass"></param>
        private void CloseSqlScriptWindow(DbFeatureClass dbFClass)
        {
            // Unsubscribing with a new delegate instance works because delegate equality compares
            // target and method.
            _sqlScriptWindowViewModel.CloseSQLScriptWindowEvent -= new SqlScriptViewModel.CloseSQLScriptWindowEventEventHandler(CloseSqlScriptWindow);
            _sqlScriptWindow.Close();
            // A null feature class means the script window was cancelled, so nothing is reloaded.
            if (dbFClass != null)
            {
                if (_sqlScriptWindowViewModel.IsNewView)
                    OnPropertyChanged("DbTables");
                OnPropertyChanged("DataSourceSchema");
                OnPropertyChanged("DataSource");
                RefreshTableColumns();
                if (string.IsNullOrEmpty(_dbFeatureClass.Name))
                {
                    _dbFeatureClass.Name = dbFClass.DataSource;
                    OnPropertyChanged("FeatureClassName");
                }
            }
        }

        #endregion
        // ------------------------------------------------------------------------------------------------
        #region Data and Geometry Property
        // ------------------------------------------------------------------------------------------------

        /// <summary>
        /// Property to determine if the layer should be added to the map (if the apps to start the view is ArcGIS's base class, then Add to Map is disabled)
        /// </summary>
        public bool AddLayerToMap
        {
            get
            {
                // Outside ArcMap the value is always false, and the setter ignores changes.
                if (_app is IMxApplication)
                    return _addLayerToMap;
                return false;
            }
            set 
            {
                if (_app is IMxApplication)
                {
                    _addLayerToMap = value;
                    OnPropertyChanged("AddLayerToMap");
                }
            }
        }

        #endregion
        // ------------------------------------------------------------------------------------------------
        #region Private Methods
        // ------------------------------------------------------------------------------------------------

        private bool FeatureClassNameExists(string name)
        {
            // Use this method to check if the database already contains the table being created.
            if (_db != null)
            {
                // Names are queried once per connection, then compared case-insensitively using
                // the current culture.
                if (_existingFeatureClassNames == null)
                {
                    _db.OpenConnection();
                    _existingFeatureClassNames = _db.DatasetNames();
                    _db.CloseConnection();
                }
                if (_existingFeatureClassNames != null)
                {
                    foreach (string fcName in _existingFeatureClassNames)
                    {
                        if (fcName.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Refresh the schema and table information
        /// </summary>
        private void RefreshTableColumns()
        {
            // The cursor is restored in finally, but exceptions still reach the caller.
            try
            {
                if (_window != null)
                {
                    _window.Cursor = Cursors.Wait;
                }
                // Throws a null reference when _db is null.
                _db.OpenConnection();
                _dbColumns = _db.GetColumns(_dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource);
                // Id columns are sorted by INDEX_TYPE so the preferred key comes first.
                _idColumns = new DataView(_dbColumns, "SPECIAL_COLUMN = 'Id'", "INDEX_TYPE", DataViewRowState.CurrentRows);
                _geomColumns = new DataView(_dbColumns, "SPECIAL_COLUMN = 'geometry'", "", DataViewRowState.CurrentRows);
                _db.CloseConnection();
                OnPropertyChanged("IdColumns");
                OnPropertyChanged("GeometryColumns");
                // A table with an ID column uses it. Otherwise only import mode proposes a name;
                // other modes keep the previous value.
                if (_idColumns.Count > 0)
                {
                    _dbFeatureClass.IdColumn = _idColumns[0]["COLUMN_NAME"].ToString();
                }
                else
                {
                    if (_windowType == WindowType.ImportLayer)
                    {
                        _dbFeatureClass.IdColumn = FindIdColumnName();
                    }
                }
                OnPropertyChanged("IdColumn");
                if (_geomColumns.Count > 0)
                {
                    _dbFeatureClass.GeometryColumn = _geomColumns[0]["COLUMN_NAME"].ToString();
                }
                else
                {
                    // Without a geometry column, import uses the database's default geometry
                    // column name.
                    if (_windowType == WindowType.ImportLayer)
                    {
                        _dbFeatureClass.GeometryColumn = _db.GeometryColumnName;
                    }
                }
                // Only edit mode reads the geometry type and SRID, because the other modes let the
                // user choose them.
                if (_windowType == WindowType.EditFeatureClass)
                {
                    GetGeometryType(_dbFeatureClass.GeometryColumn);
                    GetSrid(_dbFeatureClass.GeometryColumn);
                }
                OnPropertyChanged("GeometryColumn");
            }
            finally
            {
                if (_window != null)
                {
                    _window.Cursor = Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Proposes an ID column name for an imported layer. Returns empty until both a connection
        /// and a layer with a feature class exist.
        /// </summary>
        private string FindIdColumnName()
        {
            if (_db != null && _layer !=  null && _layer.FeatureClass != null)
            {
                // The setting chooses between the database's default ID name, made unique against
                // the layer's fields, and the layer's own OID field name formatted for the
                // database.
                if (Properties.Settings.Default.IdColumnNameDefaultToDb)
                {
                    return GISquirrelUtilities.MakeUnique(_db.IdColumnName, _layer.FeatureClass.Fields, ColumnTypes.Oid);
                }
                else
                {
                    return _db.FormatColumnName(_layer.FeatureClass.OIDFieldName, true);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Outside import mode, reads the geometry type of the given column, caching it by
        /// "schema.table.column". In import mode the only choice is the layer's shape type.
        /// </summary>
        private void GetGeometryType(string geometryColumn)
        {
            if (this.FeatureClassWindowType != WindowType.ImportLayer)
            {
                string id = null;
                // An empty column name skips the cache, and TableGeometryType may then resolve the
                // column through ref.
                if (string.IsNullOrEmpty(geometryColumn) ||
                    !_checkedGeometryType.TryGetValue(id = BuildGeomColId(_dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource, geometryColumn),out esriGeometryType geometryType))
                {
                    _dbFeatureClass.GeometryType = _db.TableGeometryType(_dbFeatureClass.DataSource, ref geometryColumn, _dbFeatureClass.DataSourceSchema, false);
                    // When the column was empty, the key is built from the column name returned by
                    // the query, e.g. "public.roads.geom".
                    if (string.IsNullOrEmpty(id))
                    {
                        id = BuildGeomColId(_dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource, geometryColumn);
                    }
                    // Add throws on a duplicate key. That can happen when an empty column resolves
                    // to a name that is already cached.
                    _checkedGeometryType.Add(id, _dbFeatureClass.GeometryType);
                }
                else
                {
                    _dbFeatureClass.GeometryType = geometryType;
                }
                // Select the combobox value to be the same as the feature class(it will be updated
                // correctly in the event handler in the view class)
                switch (_dbFeatureClass.GeometryType)
                {
                    case esriGeometryType.esriGeometryPolygon:
                    case esriGeometryType.esriGeometryMultipoint:
                    case esriGeometryType.esriGeometryPolyline:
                    case esriGeometryType.esriGeometryPoint:
                        // A recognised type locks the combo box to that single type. Any other
                        // type offers all four.
                        _geometryTypes = new List<esriGeometryType> { _dbFeatureClass.GeometryType };
                        break;
                    default:
                        _geometryTypes = new List<esriGeometryType> { esriGeometryType.esriGeometryPoint, esriGeometryType.esriGeometryPolyline, esriGeometryType.esriGeometryMultipoint, esriGeometryType.esriGeometryPolygon };
                        break;
                }
                OnPropertyChanged("GeometryType");
                OnPropertyChanged("GeometryTypes");
            }
            else
            {
                // Must not be reached from the Layer getter with a null _layer, or the list is
                // left as is.
                if (this.Layer != null && this.Layer.FeatureClass != null)
                    _geometryTypes = new List<esriGeometryType> { this.Layer.FeatureClass.ShapeType };
            }
        }

        /// <summary>
        /// Reads the SRID of the given column outside import mode and caches the spatial reference
        /// by the same key as the geometry type. If no SRID comes back or it cannot be built, the
        /// current reference is kept.
        /// </summary>
        private void GetSrid(string geometryColumn)
        {
            if (this.FeatureClassWindowType != WindowType.ImportLayer)
            {
                // Update the spatial reference attribute if necessary
                string id = null; int? srid = null;
                ISpatialReference sp = null;
                if (string.IsNullOrEmpty(geometryColumn) || !_checkedSrid.TryGetValue(id = BuildGeomColId(_dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource, geometryColumn), out sp))
                {
                    // Assigning inside the condition stops the chain early when the SRID is null
                    // or the reference cannot be created.
                    if ((srid = _db.TableSrid(_dbFeatureClass.DataSource, ref geometryColumn, _dbFeatureClass.DataSourceSchema, false)).HasValue &&
                        (sp = new SpatialReferenceEnvironmentClass().CreateSpatialReference(srid.Value)) != null)
                    {
                        _dbFeatureClass.SpatialReference = sp;
                        if (string.IsNullOrEmpty(id))
                        {
                            id = BuildGeomColId(_dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource, geometryColumn);
                        }
                        // The same duplicate key risk as in GetGeometryType applies when an empty
                        // column resolves to a cached name.
                        _checkedSrid.Add(id, sp);
                        OnPropertyChanged("SpatialReference");
                    }
                }
                else
                {
                    _dbFeatureClass.SpatialReference = sp;
                    OnPropertyChanged("SpatialReference");
                }
            }
        }

        /// <summary>
        /// Key format "schema.table.column", e.g. "public.roads.geom". A null part becomes empty,
        /// as in ".roads.geom".
        /// </summary>
        private string BuildGeomColId(string schemaName, string tableName, string geometryColumn)
        {
            return $"{schemaName}.{tableName}.{geometryColumn}";
        }

        #endregion
        // ------------------------------------------------------------------------------------------------
        #region IDataErrorInfo Members
        // ------------------------------------------------------------------------------------------------

        /// <summary>
        /// Property used for data error checking used for telling a user if they picked the wrong input for a field.  Perform a check if where the inputs are acceptable.
        /// </summary>
        public string Error
        {
            get
            {
                // While the window is neither visible nor active, no error is reported, so
                // database checks are skipped before the dialog shows. A null _window does not
                // take this exit.
                if (_window?.IsVisible == false && _window?.IsActive == false)
                    return null;

                if (!string.IsNullOrEmpty(_dbFeatureClass.Error))
                    return "Error in feature class.";
                switch (_windowType)
                {
                    case WindowType.EditFeatureClass:
                        // The original name counts as free, as in the indexer below.
                        if (FeatureClassNameExists(this.FeatureClassName) && _dbFeatureClass.UnqualifiedName != this._originalFeatureClassName)
                            return "Featureclass name already exists.";
                        break;
                    case WindowType.ImportLayer:
                        string layerError = ValidateLayer();
                        if (!string.IsNullOrEmpty(layerError))
                            return "Error in layer.";
                        // Repeats the check above; it cannot be true here.
                        if (!string.IsNullOrEmpty(_dbFeatureClass.Error))
                            return "Error in feature class.";
                        if (FeatureClassNameExists(this.FeatureClassName))
                            return "Featureclass name already exists.";
                        // Runs on every Error read during import, and OK's can-execute reads Error
                        // often, so this queries the database repeatedly.
                        _db.OpenConnection();
                        bool tableExists = _db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource);
                        _db.CloseConnection();
                        if (tableExists)
                            return "Table already exists in the database";
                        break;
                }
                return null;
            }
        }

        /// <summary>
        /// Checker for errors in a given input
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;
                // Layer is validated here; other names are passed to the feature class's own
                // checks.
                if (columnName == "Layer")
                {
                    result = ValidateLayer();
                }
                else
                {
                    result = _dbFeatureClass[columnName];
                }

                // Check if an existing name has been selected, and disable
                if (this._windowType == WindowType.ImportLayer && string.IsNullOrEmpty(result) && _dbFeatureClass.ConnectionFile != null)
                {
                    if (columnName == "DataSourceSchema" || columnName == "DataSource")
                    {
                        if (_db != null)
                        {
                            _db.OpenConnection();
                            if (_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource))
                                result = "Table already exists in the database";
                            _db.CloseConnection();
                        }
                    }
                }
                if (columnName.Equals("FeatureClassName"))
                {
                    if (FeatureClassNameExists(this.FeatureClassName))
                    {
                        // In edit mode the original name counts as free, so keeping the current
                        // name is not an error.
                        if (this._windowType != WindowType.EditFeatureClass || _dbFeatureClass.UnqualifiedName != this._originalFeatureClassName)
                            result = "Featureclass name already exists";
                    }
                }
                // Asks WPF to re-evaluate command can-execute states, so OK follows the latest
                // validation.
                CommandManager.InvalidateRequerySuggested();
                return result;
            }
        }

        private string ValidateLayer()
        {
            if (_layer == null)
                return "Layer required";
            return null;
        }
        #endregion
    }
}

/*
 * Backs a WPF window for managing the feature classes recorded in the database named by a
 * connection file: listing, creating, editing, deleting, reporting on, integrity-checking and
 * adding them to the map. The list comes from the FeatureClasses getter, which queries the
 * database on every read. New and Edit open modal child windows whose view models raise close
 * events handled here; those handlers write to the database, clear the cached view and raise
 * PropertyChanged so the list reloads. A dictionary of map layers from the current connection file
 * drives warnings before edit or delete. A flag records database changes so OK can refresh the
 * catalog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Framework;
using Microsoft.Win32;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Hidden from COM. It also implements IDataErrorInfo so the bound Database field is flagged
    /// while no connection file is chosen.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class FeatureClassAdminViewModel : ViewModelBase, IDataErrorInfo
    {
        #region Private fields
        private IApplication _app = null;
        private FeatureClassEditWindow _featureClassNewWindow = null;
        private FeatureClassEditViewModel _featureClassNewWindowViewModel = null;
        private FeatureClassEditWindow _featureClassEditWindow = null;
        private FeatureClassEditViewModel _featureClassEditWindowViewModel = null;
        private FeatureClassReportWindow _featureClassReportWindow = null;
        private FeatureClassReportViewModel _featureClassReportWindowViewModel = null;
        /// <summary>
        /// Every database call and every map-layer match is made against this connection file. It
        /// is replaced when another database is opened or created.
        /// </summary>
        private ConnectionFile _connectionFile = null;
        private DataView _featureClasses = null;
        /// <summary>
        /// Holds the rows currently selected in the list. It is null until the view sets
        /// SelectedFeatureClasses, or when the view sets it to null.
        /// </summary>
        private List<DataRowView> _selectedFeatureClasses = null;
        /// <summary>
        /// Non-null only while exactly one row is selected. This is what enables Edit, Delete and
        /// Report.
        /// </summary>
        private DataRowView _selectedFeatureClass = null;
        /// <summary>
        /// Maps the unqualified feature class name to the connection file path. It only holds
        /// layers whose workspace path equals the current connection file. It is rebuilt when the
        /// connection changes, and AddToMapCommand adds to it.
        /// </summary>
        private Dictionary<string, string> _gisqlMapLayers = null;
        /// <summary>
        /// Set after a successful delete or edit, and cleared when the connection changes.
        /// OkCommand reads it to decide whether to refresh the catalog.
        /// </summary>
        private bool _editsMade = false;
        #endregion //Private fields

        internal delegate void OkFeatureClassesAdminWindowEventEventHandler();
        /// <summary>
        /// Raised by OkCommand as its final step, after any catalog refresh.
        /// </summary>
        internal event OkFeatureClassesAdminWindowEventEventHandler OkFeatureClassesAdminWindowEvent;

        #region Constructors
        /// <summary>
        /// connectionFile may be null. In that case PopulateMapLayerList leaves an empty
        /// dictionary, and the commands that need a connection stay disabled.
        /// </summary>
        public FeatureClassAdminViewModel(IApplication application, ConnectionFile connectionFile)
        {
            this._app = application;
            this._connectionFile = connectionFile;
            PopulateMapLayerList();
        }
        #endregion //Constructors

        /// <summary>
        /// Builds the title from whichever parts are present. For example, Server "srv" with
        /// Database "gis" gives "Feature Class Admin - srv.gis", and an empty Server with Database
        /// "gis" gives "Feature Class Admin - gis".
        /// </summary>
        public override string WindowTitle
        {
            get
            {
                if (_connectionFile == null) return "Feature Class Admin";
                if (string.IsNullOrEmpty(_connectionFile.Server))
                {
                    if (string.IsNullOrEmpty(_connectionFile.Database))
                    { return "Feature Class Admin"; }
                    else
                    { return string.Format("Feature Class Admin - {0}", _connectionFile.Database); }
                }
                else
                {
                    if (string.IsNullOrEmpty(_connectionFile.Database))
                    { return string.Format("Feature Class Admin - {0}", _connectionFile.Server); }
                    else
                    { return string.Format("Feature Class Admin - {0}.{1}", _connectionFile.Server, _connectionFile.Database); }
                }
            }
        }
        public double MaxHeight
        {
            get
            {
                // Scales the fixed margin by the screen DPI relative to 96. At a value of 144 the
                // multiplier is 1.5, so the height is the primary screen height minus 165.
                double dpiMultiplier = (int)_dpiProp.GetValue(null, null) / 96.0;
                return SystemParameters.PrimaryScreenHeight - 110 * dpiMultiplier;
            }
        }

        #region Commands
        public ICommand NewCommand
        {
            get
            {
                // Each read of a command property builds a new RelayCommand. The second lambda is
                // the CanExecute test that enables or disables the bound control.
                return new RelayCommand(param =>
                {
                    if (_app == null)
                    { return; }
                    try
                    {
                        ArcObjectsUtilitiesClass.ShowWaitCursor();

                        _featureClassNewWindow = new FeatureClassEditWindow();
                        _featureClassNewWindowViewModel = new FeatureClassEditViewModel(_app, WindowType.NewFeatureClass);
                        _featureClassNewWindowViewModel.CloseFeatureClassWindowEvent += new FeatureClassEditViewModel.CloseFeatureClassWindowEventEventHandler(CloseFeatureClassNewWindow);
                        _featureClassNewWindow.DataContext = _featureClassNewWindowViewModel;

                        // Sets both the Win32 owner handle and the WPF Owner, so the dialog stays
                        // tied to the admin window.
                        WindowInteropHelper helper = new WindowInteropHelper(_featureClassNewWindow);
                        helper.Owner = _windowHandle;
                        _featureClassNewWindow.Owner = _window;
                        // ShowDialog blocks until the child window closes. The finally block
                        // therefore restores the cursor only after the dialog ends, whatever its
                        // result.
                        _featureClassNewWindow.ShowDialog();
                    }
                    catch (Exception eX)
                    {
                        MessageBox.Show(eX.Message);
                    }
                    finally
                    {
                        ArcObjectsUtilitiesClass.ShowDefaultCursor();
                    }
                },
                param => _app != null && _connectionFile != null);
            }
        }
        public ICommand EditCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    if (_app == null) return;

                    // _selectedFeatureClass is guaranteed non-null here only through the
                    // CanExecute test below, which requires exactly one selected row.
                    string fcName = _selectedFeatureClass.Row.Field<string>("Name");
                    // Matches the name against layers in the current map that use this connection
                    // file. Answering No leaves without opening the editor.
                    if (IsInMap(fcName))
                    {
                        if (MessageBox.Show(string.Format("Feature class '{0}' is the data source of one or more layers in the current map.\nModifying a feature class while it is referenced by the current map may lead to unexpected behaviour.\nAre you sure you want to continue?", fcName), Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                            return;
                    }

                    try
                    {
                        ArcObjectsUtilitiesClass.ShowWaitCursor();

                        _featureClassEditWindow = new FeatureClassEditWindow();
                        // The editor receives a DbFeatureClass built from the selected row's name
                        // and the current connection. Its close event is handled by
                        // CloseFeatureClassEditWindow.
                        _featureClassEditWindowViewModel = new FeatureClassEditViewModel(_app, new DbFeatureClass(_connectionFile, _selectedFeatureClass["Name"].ToString()));
                        _featureClassEditWindowViewModel.CloseFeatureClassWindowEvent += new FeatureClassEditViewModel.CloseFeatureClassWindowEventEventHandler(CloseFeatureClassEditWindow);
                        _featureClassEditWindow.DataContext = _featureClassEditWindowViewModel;

                        WindowInteropHelper helper = new WindowInteropHelper(_featureClassEditWindow);
                        helper.Owner = _windowHandle;
                        _featureClassEditWindow.Owner = _window;
                        _featureClassEditWindow.ShowDialog();
                    }
                    catch (Exception eX)
                    {
                        MessageBox.Show(eX.Message);
                    }
                    finally
                    {
                        ArcObjectsUtilitiesClass.ShowDefaultCursor();
                    }
                },
                param => _app != null && _selectedFeatureClass != null);
            }
        }
        public ICommand DeleteCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    DbBaseClass db = null;
                    try
                    {
                        string dbFeatureClassName = _selectedFeatureClass["Name"].ToString();
                        // Collects the display names of map layers that draw from this feature
                        // class. A count of 1 or of 2 or more picks the singular or plural warning
                        // below.
                        string[] mapLayers = MapLayers(dbFeatureClassName);

                        var layerWarning = String.Empty;
                        switch (mapLayers.Length)
                        {
                            case 0:
                                break;
                            case 1:
                                // Zero matching layers leaves layerWarning empty, and no warning paragraph
                                // is appended to the prompt.
                                layerWarning = string.Format("This will invalidate the data source of layer '{0}', which is in the current map. You will not be able to save edits to it, and it will come up as an invalid layer when you re-open the map document.", mapLayers.First());
                                break;
                            default:
                                layerWarning = string.Format("This will invalidate the data sources of layers '{0}', which are in the current map. You will not be able to save edits to them, and they will come up as invalid layers when you re-open the map document.", string.Join(", ", mapLayers));
                                break;
                        }

                        // The prompt's default button is No, so pressing Enter does not delete.
                        // The layer warning paragraph is appended only when one was built.
                        if (MessageBox.Show("Do you really want to delete feature class '" + dbFeatureClassName + "'?" + "\n" +
                                            "\n" + 
                                            "Only details of the feature class will be deleted and not the data" +
                                            (string.IsNullOrEmpty(layerWarning) ? string.Empty : "\n\n" + layerWarning), Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            // The connection opens only after the user confirms. Choosing No
                            // leaves db null, so the finally block has nothing to close.
                            db = DbFactory.CreateDb(_connectionFile);
                            db.OpenConnection();
                            db.DeleteFeatureClass(_selectedFeatureClass["Name"].ToString());
                            // Marks the database as changed, so OkCommand later refreshes the
                            // catalog.
                            _editsMade = true;
                        }
                    }
                    catch (Exception eX)
                    {
                        MessageBox.Show(eX.Message);
                    }
                    finally
                    {
                        // This runs in finally, so the connection is closed and the list reloads
                        // after a cancelled or failed delete as well as a successful one.
                        if (db != null) db.CloseConnection();
                        _featureClasses = null;
                        OnPropertyChanged("FeatureClasses");
                    }
                },
                param => _selectedFeatureClass != null);
            }
        }
        public ICommand ReportCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    if (_app == null)
                    { return; }
                    try
                    {
                        ArcObjectsUtilitiesClass.ShowWaitCursor();

                        _featureClassReportWindow = new FeatureClassReportWindow();
                        _featureClassReportWindowViewModel = new FeatureClassReportViewModel(_app, new DbFeatureClass(_connectionFile, _selectedFeatureClass["Name"].ToString()));
                        // The handler is declared as null first so the lambda can reference
                        // itself. It unsubscribes from the report view model's close event before
                        // closing the window.
                        FeatureClassReportViewModel.CloseFeatureClassReportWindowEventEventHandler closeHandeler = null;
                        closeHandeler = () =>
                          {
                              _featureClassReportWindowViewModel.CloseFeatureClassReportWindowEvent -= closeHandeler;
                              _featureClassReportWindow.Close();
                          };
                        _featureClassReportWindowViewModel.CloseFeatureClassReportWindowEvent += closeHandeler;
                        _featureClassReportWindow.DataContext = _featureClassReportWindowViewModel;

                        WindowInteropHelper helper = new WindowInteropHelper(_featureClassReportWindow);
                        helper.Owner = _windowHandle;
                        _featureClassReportWindow.Owner = _window;
                        _featureClassReportWindow.ShowDialog();
                    }
                    catch (Exception eX)
                    {
                        MessageBox.Show(eX.Message);
                    }
                    finally
                    {
                        ArcObjectsUtilitiesClass.ShowDefaultCursor();
                    }
                },
                param => _app != null && _selectedFeatureClass != null);
            }
        }
        public ICommand AddToMapCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    try
                    {
                        ArcObjectsUtilitiesClass.ShowWaitCursor();

                        // i is fixed at the last index while j walks from 0 to i. The final
                        // argument to AddPlugInLayerToMap is true only for the last selected
                        // class. With 3 rows, i is 2 and only j = 2 passes true.
                        for (int i = _selectedFeatureClasses.Count - 1, j = 0; j <= i; j++)
                        {
                            var selectedRow = _selectedFeatureClasses[j];
                            // Name is read with Field<string>, which gives the column value as a
                            // string.
                            DbFeatureClass featureClass = new DbFeatureClass(_connectionFile, selectedRow.Row.Field<string>("Name"));

                            string sourceFile;
                            // Records the class against this connection file when it is not
                            // already listed with that file. IsInMap then sees the new layer
                            // without rebuilding the dictionary.
                            if (!_gisqlMapLayers.TryGetValue(featureClass.UnqualifiedName, out sourceFile) || !sourceFile.Equals(_connectionFile.File))
                            {
                                _gisqlMapLayers.Add(featureClass.UnqualifiedName, _connectionFile.File);
                            }
                            GISquirrelUtilities.AddPlugInLayerToMap(_app, featureClass, null, j == i);
                        }
                    }
                    finally
                    {
                        ArcObjectsUtilitiesClass.ShowDefaultCursor();
                    }
                },
                param => _app is IMxApplication && _selectedFeatureClasses != null && _selectedFeatureClasses.Count > 0 && _connectionFile != null);
            }
        }
        public ICommand IntegrityCheck
        {
            get
            {
                return new RelayCommand(param =>
                {
                    var integrityChecker = new Seldanix.GISquirrel.IntegrityCheck();
                    // With no selection, every loaded feature class is checked; nothing when the
                    // list did not load.
                    if (_selectedFeatureClasses != null && _selectedFeatureClasses.Count > 0)
                    {
                        // Every selected row is turned into a DbFeatureClass on the current
                        // connection before the checker runs.
                        integrityChecker.PerformIntegrityCheck(_connectionFile,
                            _selectedFeatureClasses.Select(drv => new DbFeatureClass(_connectionFile, drv.Row.Field<string>("Name"))).ToList(),
                            _app);
                    }
                    else if (_featureClasses != null)
                    {
                        // Reads from the underlying Table rather than the view, so rows are taken
                        // from the full table.
                        integrityChecker.PerformIntegrityCheck(_connectionFile,
                            _featureClasses.Table.AsEnumerable().Select(drv => new DbFeatureClass(_connectionFile, drv.Field<string>("Name"))).ToList(),
                            _app);
                    }
                },
                param => _connectionFile != null);
            }
        }
        public ICommand OpenDatabaseCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    try
                    {
                        OpenFileDialog openFileDialog = new OpenFileDialog();
                        openFileDialog.Title = "Open GISquirrel Connection File";
                        openFileDialog.FileName = "Document";
                        // The extension comes from resources. The filter is then built from
                        // DefaultExt, which already includes the leading dot.
                        openFileDialog.DefaultExt = "." + Properties.Resources.FileExtension;
                        openFileDialog.Filter = "Connection files (*." + openFileDialog.DefaultExt + ")|*." + openFileDialog.DefaultExt;

                        // Opens in the folder of the last connection file that was used, when
                        // settings hold one.
                        if (!string.IsNullOrEmpty(Properties.Settings.Default.LastUsedConnectionFile))
                            openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(Properties.Settings.Default.LastUsedConnectionFile);

                        // ShowDialog returns bool?, and the cast reads it as true only when the
                        // user confirmed a file.
                        if ((bool)openFileDialog.ShowDialog())
                        {
                            var connectionFile = new ConnectionFile(openFileDialog.FileName);
                            // The new file replaces the current connection only when
                            // CheckMetadataTable accepts its database. Otherwise the previous
                            // connection and list stay unchanged.
                            if (GISquirrelUtilities.CheckMetadataTable(DbFactory.CreateDb(connectionFile)))
                            {
                                _connectionFile = connectionFile;
                                PopulateMapLayerList();

                                // Stores the database type name and file path in user settings,
                                // and saves them, so the next dialog starts from this file.
                                Properties.Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), _connectionFile.DatabaseType);
                                Properties.Settings.Default.LastUsedConnectionFile = _connectionFile.File;
                                // Any earlier edits belonged to the previous database, so the flag
                                // is cleared before the list reloads.
                                _editsMade = false;
                                Properties.Settings.Default.Save();

                                // Raising FeatureClasses makes the binding call the getter, which
                                // reloads from the new connection.
                                OnPropertyChanged("FeatureClasses");
                                OnPropertyChanged("Database");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Shown with the admin window as owner. Errors from reading the file or
                        // checking its metadata end up here.
                        MessageBox.Show(_window, ex.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }

        }
        public ICommand NewDatabaseCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    // Two steps: first the database type, then a connection for it. Unknown type
                    // or a null connection leaves the current state untouched.
                    DatabaseType dbType = SelectDatabase.GetDatabaseType(_app, _window, _windowHandle);
                    if (dbType != DatabaseType.Unknown)
                    {
                        ConnectionFile connectionFile = SelectDatabase.GetDatabaseConnection(_app, dbType, _window, _windowHandle, null, null);
                        if (connectionFile != null)
                        {
                            // Same resets as OpenDatabaseCommand, but nothing is written to user
                            // settings here.
                            _connectionFile = connectionFile;
                            _editsMade = false;
                            PopulateMapLayerList();
                            OnPropertyChanged("FeatureClasses");
                            OnPropertyChanged("Database");
                        }
                    }
                });
            }

        }
        public ICommand OkCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    // Refresh applies only when edits were made and the host is an IGxApplication.
                    if (_editsMade && _app is IGxApplication)
                    {
                        var gxApp = _app as IGxApplication;
                        // The selected catalog object must have a full name starting with the
                        // connection file path, compared ignoring case. The null-conditional
                        // result compared to true treats a null as false.
                        if (gxApp?.Catalog.SelectedObject.FullName.StartsWith(_connectionFile.File, StringComparison.CurrentCultureIgnoreCase) == true)
                        {
                            gxApp.Refresh(_connectionFile.File);
                        }
                    }
                    // Raised whether or not a refresh happened. A null event, with no subscribers,
                    // is skipped.
                    OkFeatureClassesAdminWindowEvent?.Invoke();
                });
            }
        }
        #endregion //Commands

        #region Properties
        public string Database
        {
            get
            {
                // Returns the connection file path, or null without a connection. The Database
                // name is also what the indexer validates.
                if (_connectionFile == null) return null;
                return _connectionFile.File;
            }
        }
        public DataView FeatureClasses
        {
            // Every read reloads the table from the database, and the result is stored in
            // _featureClasses. To refresh the list, code elsewhere sets the field to null and
            // raises PropertyChanged, which makes the binding call this getter again.
            // IntegrityCheck falls back to the stored view when nothing is selected, and checks
            // nothing while it is null.
            get { return _featureClasses = LoadFeatureClasses(); }
        }
        public IList SelectedFeatureClasses
        {
            // Exposed as IList so the view can bind a multi-select collection; the getter hands
            // back the stored List<DataRowView>.
            get
            {
                return _selectedFeatureClasses;
            }
            set
            {
                if (value != null)
                {
                    // Copies the items into a new list of DataRowView. Cast throws if any item is
                    // not a DataRowView.
                    _selectedFeatureClasses = value.Cast<DataRowView>().ToList();
                    // A selection of two or more rows clears the single selection. That disables
                    // Edit, Delete and Report while Add to Map and Integrity Check still work on
                    // all rows.
                    if (_selectedFeatureClasses.Count == 1)
                    {
                        _selectedFeatureClass = _selectedFeatureClasses.First();
                    }
                    else
                    {
                        _selectedFeatureClass = null;
                    }
                }
                else
                {
                    _selectedFeatureClasses = null;
                    _selectedFeatureClass = null;
                }
            }
        }
        #endregion //Properties

        #region Methods
        /// <summary>
        /// Returns the DefaultView of a freshly read table. It returns null if the factory yields
        /// nothing or if any exception is thrown, since the catch block drops the exception. The
        /// connection is closed in the finally block whenever one was created.
        /// </summary>
        private DataView LoadFeatureClasses()
        {
            DbBaseClass db = null;
            try
            {
                DbFeatureClassDataSet.DbFeatureClassDataTable table = new DbFeatureClassDataSet.DbFeatureClassDataTable();
                if ((db = DbFactory.CreateDb(_connectionFile)) != null)
                {
                    db = DbFactory.CreateDb(_connectionFile);
                    db.OpenConnection();
                    table = db.GetFeatureClassTable();
                    return table.DefaultView;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (db != null) db.CloseConnection();
            }

            return null;
        }
        private void PopulateMapLayerList()
        {
            if (_connectionFile != null)
            {
                // For every layer, reads its feature class as an IDataset and resolves the
                // workspace path. Only layers whose path equals the connection file are kept.
                _gisqlMapLayers = (from layer in GISquirrelUtilities.GetGISquirrelLayers()
                                    select new
                                    {
                                        geoFeatureLayer = layer,
                                        dataset = layer.FeatureClass as ESRI.ArcGIS.Geodatabase.IDataset
                                    } into layerData
                                   select new
                                   {
                                       layerData,
                                       pathName = GISquirrelUtilities.PathName(layerData.dataset.Workspace)
                                   } into layerDataAndPath
                                   where _connectionFile.File.Equals(layerDataAndPath.pathName)
                                   select new KeyValuePair<string, string>(new DbFeatureClass(_connectionFile, layerDataAndPath.layerData.dataset.Name).UnqualifiedName, layerDataAndPath.pathName))
                                        .Distinct()
                                        .ToDictionary(kv => kv.Key, kv => kv.Value);
            }
            else
            {
                _gisqlMapLayers = new Dictionary<string, string>();
            }
        }
        /// <summary>
        /// Handles the close event from the New window. A null dbFClass closes the window without
        /// touching the database. Otherwise the class is inserted only if CountFeatureClass finds
        /// none with that name. In both cases the window then closes, and after a duplicate message
        /// it closes too.
        /// </summary>
        private void CloseFeatureClassNewWindow(DbFeatureClass dbFClass, string originalFeatureClassName, ESRI.ArcGIS.Carto.IGeoFeatureLayer geoFeatureLayer, bool addLayerToMap, ImportMethodEnum importmethod)
        {
            DbBaseClass db = null;
            try
            {
                if (dbFClass != null)
                {
                    db = DbFactory.CreateDb(dbFClass.ConnectionFile);
                    db.OpenConnection();

                    //Check whether feature class already exisits
                    if (db.CountFeatureClass(dbFClass) > 0)
                    {
                        MessageBox.Show(string.Format("Feature class '{0}' already exists.", dbFClass.Name), Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        db.InsertFeatureClass(dbFClass);
                    }
                }
                // Unsubscribing before Close means a later New window starts with a clean
                // subscription on its own view model.
                _featureClassNewWindowViewModel.CloseFeatureClassWindowEvent -= CloseFeatureClassNewWindow;
                _featureClassNewWindow.Close();
            }
            catch (System.Data.Common.DbException eX)
            {
                MessageBox.Show(eX.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                // Other exceptions are rethrown after the finally block closes the connection. The
                // list reload below is then skipped.
                throw;
            }
            finally
            {
                if (db != null) db.CloseConnection();
            }
            // Clearing the cache and raising PropertyChanged makes the binding re-run the
            // FeatureClasses getter.
            _featureClasses = null;
            OnPropertyChanged("FeatureClasses");
        }
        /// <summary>
        /// Handles the close event from the Edit window. A null dbFClass means close without
        /// saving. A duplicate name keeps the window open so the name can be changed. Otherwise it
        /// updates, closes and marks edits as made.
        /// </summary>
        private void CloseFeatureClassEditWindow(DbFeatureClass dbFClass, string originalFeatureClassName, ESRI.ArcGIS.Carto.IGeoFeatureLayer geoFeatureLayer, bool addLayerToMap, ImportMethodEnum importMethod)
        {
            DbBaseClass db = null;
            try
            {
                if (dbFClass != null)
                {
                    db = DbFactory.CreateDb(dbFClass.ConnectionFile);
                    db.OpenConnection();

                    //Check whether feature class already exisits
                    if (db.CountFeatureClass(dbFClass) > 0 && dbFClass.UnqualifiedName != originalFeatureClassName)
                    {
                        MessageBox.Show(string.Format("A feature class named '{0}' already exists.", dbFClass.Name), Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // originalFeatureClassName is passed along with the new values, so the
                        // update can also handle a renamed class.
                        db.UpdateFeatureClass(dbFClass, originalFeatureClassName);
                        _featureClassEditWindowViewModel.CloseFeatureClassWindowEvent -= CloseFeatureClassEditWindow;
                        _featureClassEditWindow.Close();
                        _editsMade = true;
                    }
                }
                else
                {
                    _featureClassEditWindowViewModel.CloseFeatureClassWindowEvent -= CloseFeatureClassEditWindow;
                    _featureClassEditWindow.Close();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (db != null) db.CloseConnection();
            }
            _featureClasses = null;
            OnPropertyChanged("FeatureClasses");
        }
        private bool IsInMap(string dbFClassName)
        {
            string sourceFile;
            // A null dictionary gives false. Otherwise the name must be a key, compared with the
            // dictionary's default comparer, and its stored path must equal the current connection
            // file.
            return _gisqlMapLayers != null && _gisqlMapLayers.TryGetValue(dbFClassName, out sourceFile) && sourceFile.Equals(_connectionFile.File);
        }
        private string[] MapLayers(string dbFClassName)
        {
            if (!string.IsNullOrEmpty(dbFClassName) && _connectionFile != null)
            {
                // Scans the current map's layers fresh on each call, rather than reading the
                // cached dictionary. The returned names are layer display names, used in the
                // delete warning.
                return (from layer in GISquirrelUtilities.GetGISquirrelLayers()
                   select new
                   {
                       geoFeatureLayer = layer,
                       dbFClass = new DbFeatureClass(layer)
                   } into layerData
                    where string.Equals(layerData.dbFClass.ConnectionFile.File, _connectionFile.File) && 
                        string.Equals(layerData.dbFClass.UnqualifiedName, dbFClassName, StringComparison.CurrentCultureIgnoreCase)
                    select layerData.geoFeatureLayer.Name)
                    .ToArray();
            }
            // An empty or null name, or no connection, gives an empty array, which produces no
            // layer warning.
            return new string[] { };
        }
        #endregion //Methods

        #region Error Handling
        /// <summary>
        /// IDataErrorInfo object-level error, reported whenever no connection file is set.
        /// </summary>
        public string Error
        {
            get
            {
                if (_connectionFile == null) return "No connection file selected.";
                return null;
            }
        }

        /// <summary>
        /// Per-property validation: only the Database property is checked, and only for a missing
        /// connection file.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;
                if (columnName == "Database" && _connectionFile == null)
                {
                    result = "No connection file selected.";
                }

                // Each validation pass asks WPF to re-run every command's CanExecute, so buttons
                // update when the connection changes.
                CommandManager.InvalidateRequerySuggested();
                return result;
            }
        }
        #endregion
    }
}

/*
 * Runs a three-page wizard (input data, field map, query) that collects what to load into one
 * target feature class. The user browses for a feature class or layer file and adds it to
 * DataSources once its shape type matches the target. The first source builds the field map by
 * pairing editable target fields with source fields of the same lowercase name and type. Later
 * sources must supply every mapped field. Sources are also grouped by workspace factory class, and
 * a query is offered only when one group exists. Finish raises CloseLoadDataWindowEvent with the
 * sources, a target-to-source field dictionary and an optional where clause, while Cancel raises
 * it with three nulls.
 */
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.esriSystem;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using ESRI.ArcGIS.Carto;


namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public class LoadDataViewModel : ViewModelBase, IDataErrorInfo
    {
        #region Fields
        /// <summary>
        /// Host application handle. Its hWnd parents the browse dialog, and the constructor
        /// requires it to also be an IGxApplication.
        /// </summary>
        private IApplication _app;
	IGxApplication _arcCatApp;
        /// <summary>
        /// Composite format string whose {0} the constructor replaces with the target dataset name,
        /// so after construction it holds the finished title.
        /// </summary>
        private string _windowTitle = "Simple Data Loader — {0}";
        /// <summary>
        /// Target held both as IDataset, for its name in messages, and as IFeatureClass, for shape
        /// type and fields. The constructor ensures both refer to the same non-null object.
        /// </summary>
        private IDataset _targetDataset;
        private IFeatureClass _targetFClass;
        /// <summary>
        /// Page flags. The setters keep at most one of the three true, and the wizard starts on the
        /// input data page.
        /// </summary>
        private bool _inputDataActivated = true;
        private bool _fieldMapActivated = false;
        private bool _queryActivated = false;

        /// <summary>
        /// Load options exposed for binding. Only LoadQuery affects what Next passes on and whether
        /// the query builder can open.
        /// </summary>
        private bool _loadAll = true;

        private bool _loadQuery = false;

        private string _inputData;
        private ICommand _browseInputDataCommand;

        private ObservableCollection<string> _dataSources;
        private string _selectedDataSource;
        private ICommand _addDataSourceCommand;
        private ICommand _removeDataSourceCommand;

        private ObservableCollection<FieldPair> _fieldMap;
        private ICommand _fieldMapResetCommand;

        /// <summary>
        /// Key is the workspace factory CLSID string, and the value lists the full names of added
        /// sources from that factory type. CanLoadQuery reads the number of keys.
        /// </summary>
        private Dictionary<string, List<string>> _sourceWsTypes;

        private ICommand _queryBuilderCommand;
        private string _queryText;
        private ICommand _backCommand;
        private ICommand _nextCommand;
        private ICommand _cancelCommand;
        private string _error;
        #endregion 

        /// <summary>
        /// Listeners receive the chosen sources, the field map and the where clause. Cancel passes
        /// null for all three, which is how a cancel can be told apart from a finish.
        /// </summary>
        internal delegate void CloseLoadDataWindowEventEventHandler(List<string> dataSources, Dictionary<string, string> fieldMap, string whereClause);
        internal event CloseLoadDataWindowEventEventHandler CloseLoadDataWindowEvent;

        #region Constructors and Destructor
        /// <summary>
        /// The order of checks matters for the exception type: a null app fails the IGxApplication
        /// cast and raises ArgumentException, not ArgumentNullException. A non-null dataset that is
        /// not a feature class also raises ArgumentException.
        /// </summary>
        public LoadDataViewModel(IApplication app, IDataset targetDataset)
        {
            if ((_arcCatApp = (_app = app) as IGxApplication) == null)
            {
                throw new System.ArgumentException("app must be IGxApplication","app");
            }
            if ((_targetDataset =targetDataset) == null)
            {
                throw new System.ArgumentNullException("targetDataset");
            }
            if ((_targetFClass = targetDataset as IFeatureClass) == null)
            {
                throw new System.ArgumentException("targetDataset must be IFeatureClass");
            }
            _sourceWsTypes = new Dictionary<string, List<string>>();
            // Formatting happens once here. Calling Format again would find no placeholder.
            _windowTitle = string.Format(_windowTitle, targetDataset.Name);
        }

        #endregion
        
        #region Public Properties
        public override string WindowTitle
        {
            get { return _windowTitle; }
        }

        public bool InputDataActivated
        {
            get { return _inputDataActivated; }
            set
            {
                // Turning this page on switches the other two off through their own setters. Those
                // setters cascade only when set to true, so there is no recursion back into this
                // one.
                if (value != _inputDataActivated)
                {
                    _inputDataActivated = value;
                    if (_inputDataActivated)
                    {
                        this.FieldMapActivated = false;
                        this.QueryActivated = false;
                    }
                    OnPropertyChanged("InputDataActivated");
                }
            }
        }

        public bool FieldMapActivated
        {
            get { return _fieldMapActivated; }
            set
            {
                if (value != _fieldMapActivated)
                {
                    _fieldMapActivated = value;
                    if (_fieldMapActivated)
                    {
                        this.InputDataActivated = false;
                        this.QueryActivated = false;
                    }
                    OnPropertyChanged("FieldMapActivated");
                }
            }
        }

        public bool QueryActivated
        {
            get { return _queryActivated; }
            set
            {
                if (value != _queryActivated)
                {
                    _queryActivated = value;
                    if (_queryActivated)
                    {
                        this.InputDataActivated = false;
                        this.FieldMapActivated = false;
                    }
                    OnPropertyChanged("QueryActivated");
                    // NextCaption depends on QueryActivated, so it is raised on every change,
                    // including when another page turns this flag off.
                    OnPropertyChanged("NextCaption");
                }
            }
        }

        public bool CanActivateInputData
        {
            get { return true; }
        }

        public bool CanActivateFieldMap
        {
            // Next on the input page is enabled only after at least one source has been accepted.
            get { return this.DataSources != null && this.DataSources.Any(); }
        }

        public bool CanActivateQuery
        {
            // The query page can be reached only when at least one pair in the map names a source
            // field. A map of target-only pairs does not count.
            get { return this.FieldMap != null && this.FieldMap.Any(fm => !string.IsNullOrEmpty(fm.SourceField)); }
        }

        public string InputData
        {
            get { return _inputData; }
            set
            {
                if (value != _inputData)
                {
                    _inputData = value;
                    OnPropertyChanged("InputData");
                }
            }
        }

        public ICommand BrowseInputDataCommand
        {
            get
            {
                if (_browseInputDataCommand == null)
                {
                    // Created lazily and cached, so bindings always get the same command instance.
                    // This command has no can-execute predicate.
                    _browseInputDataCommand = new RelayCommand(BrowseInputData);
                }
                return _browseInputDataCommand;
            }
        }
        /// <summary>
        /// Shows a single-select catalog dialog that defaults to feature classes and also accepts
        /// layer files. The chosen item is turned into a full name and placed in InputData, where
        /// Add picks it up. An item already in DataSources leaves InputData unchanged, and any
        /// exception, including the invalid-object one, is shown in a message box.
        /// </summary>
        private void BrowseInputData(object param)
        {
            try
            {
                GxDialog browser = new GxDialogClass();
                ESRI.ArcGIS.Catalog.IGxObjectFilterCollection filterCollection = browser as ESRI.ArcGIS.Catalog.IGxObjectFilterCollection;
                filterCollection.AddFilter(new ESRI.ArcGIS.Catalog.GxFilterFeatureClassesClass(), true);
                filterCollection.AddFilter(new ESRI.ArcGIS.Catalog.GxFilterLayersClass(), false);
                browser.Title = Properties.Resources.ApplicationName + " open feature class";
                browser.AllowMultiSelect = false;
                browser.RememberLocation = true;

                ESRI.ArcGIS.Catalog.IEnumGxObject selectedObjects;
                if (browser.DoModalOpen(_app.hWnd, out selectedObjects))
                {
                    ESRI.ArcGIS.Catalog.IGxObject selectedObject = selectedObjects.Next();
                    if(selectedObject == null || !selectedObject.IsValid)
                    {
                        throw new Exception("Invalid object.");
                    }

                    // A layer file is not itself a feature class. It is opened so its layer can be
                    // resolved to the feature class behind it, and that dataset's full name string
                    // is used instead of the file path.
                    if (selectedObject.Category == "Layer")
                    {
                        LayerFileClass layerFile = new LayerFileClass();
                        layerFile.Open(selectedObject.FullName);

                        IGeoFeatureLayer geoFLayer = layerFile.Layer as IGeoFeatureLayer;
                        // Layers that are not geo-feature layers are skipped with no message.
                        if (geoFLayer != null)
                        {
                            IDataset dataSet = (IDataset)(geoFLayer.FeatureClass);
                            if (!DataSources.Contains(dataSet.FullName.NameString))
                            {
                                InputData = dataSet.FullName.NameString;
                            }
                        }
                    }
                    else if (selectedObject.InternalObjectName.Open() is IFeatureClass)
                    {
                        if (!DataSources.Contains(selectedObject.FullName))
                        {
                            InputData = selectedObject.FullName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// The getter creates an empty collection on first read, so callers here always get a
        /// non-null instance. The setter is the only path that raises CanActivateFieldMap on its
        /// own.
        /// </summary>
        public ObservableCollection<string> DataSources
        {
            get
            {
                if (_dataSources == null)
                {
                    _dataSources = new ObservableCollection<string>();
                }
                return _dataSources;
            }
            set
            {
                if (value != _dataSources)
                {
                    _dataSources = value;
                    OnPropertyChanged("DataSources");
                    OnPropertyChanged("CanActivateFieldMap");
                }
            }
        }

        public string SelectedDataSource
        {
            get { return _selectedDataSource; }
            set
            {
                if (value != _selectedDataSource)
                {
                    _selectedDataSource = value;
                    OnPropertyChanged("SelectedDataSource");
                }
            }
        }

        public ICommand AddDataSourceCommand
        {
            get
            {
                if (_addDataSourceCommand == null)
                {
                    // The predicate makes Add available only while InputData holds text.
                    _addDataSourceCommand = new RelayCommand(AddDataSource, param => CanAddDataSource);
                }
                return _addDataSourceCommand;
            }
        }
        private bool CanAddDataSource
        {
            get
            { 
                return !string.IsNullOrEmpty(InputData); 
            }
        }
        /// <summary>
        /// Opens InputData as a feature class and, if its shape type matches the target, accepts it
        /// in one of two ways. The first source defines the field map. Later sources must fit the
        /// existing map. Rejected input stays in InputData and a warning is shown, while a name
        /// already in the list is ignored with no message.
        /// </summary>
        private void AddDataSource(object param)
        {
            if (!string.IsNullOrEmpty(InputData))
            {
                IFeatureClass inFClass = GetFeatureClass(InputData);
                if (inFClass != null)
                {
                    if (inFClass.ShapeType == _targetFClass.ShapeType)
                    {
                        //drop new schema if first in list
                        if (!DataSources.Any())
                        {
                            BuildFieldMap(_targetFClass, inFClass);
                            // The source is accepted only when the rebuilt map has at least one
                            // pair. Since every editable target field yields a pair, this depends
                            // on the target's fields after GetFields filtering.
                            if (_fieldMap != null && _fieldMap.Any())
                            {
                                DataSources.Add(InputData);
                                AddToWorkspaceTypeDictionary(InputData, inFClass);
                                // Clearing InputData empties the input box and disables Add until
                                // a new name is entered.
                                InputData = null;
                                // Adding to the collection does not raise these dependent
                                // properties, so they are raised by hand for the page buttons.
                                OnPropertyChanged("DataSources");
                                OnPropertyChanged("CanActivateFieldMap");
                                OnPropertyChanged("FieldMap");
                            }
                            else
                            {
                                MessageBox.Show(string.Format("Feature class '{0}' has no fields from which to load data.",
                                                              ((IDataset)inFClass).Name), Properties.Resources.ApplicationName,
                                                              MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                        else if (!DataSources.Contains(InputData))
                        {
                            // Extra fields in the candidate are allowed, and pairs with no source
                            // field are not checked. For example, with pairs NAME→name (string)
                            // and POP→POP (integer), a candidate with name (string) and POP
                            // (double) leaves the POP pair unmatched, so the count is 1 and it is
                            // rejected.
                            List<IField> inFields = GetFields(inFClass);
                            // A candidate is accepted only if every pair in the map that has a
                            // source field finds a field with the same name (ignoring case) and
                            // type here; the left join leaves t null for any pair it cannot match.
                            if ((from a in (from fm in _fieldMap.Where(f => !string.IsNullOrEmpty(f.SourceField))
                                            join fd in inFields
                                              on new { SOURCE_FIELD = fm.SourceField.ToLower(), TYPE = fm.SourceFieldType } equals new { SOURCE_FIELD = fd.Name.ToLower(), TYPE = fd.Type } into temp
                                            from t in temp.DefaultIfEmpty()
                                            select new { fm, t })
                                 where a.t == null
                                 select a.fm).Count() == 0)
                            {
                                DataSources.Add(InputData);
                                AddToWorkspaceTypeDictionary(InputData, inFClass);
                                InputData = null;
                                OnPropertyChanged("DataSources");
                                OnPropertyChanged("CanActivateFieldMap");
                            }
                            else
                            {
                                MessageBox.Show(string.Format("Schema of '{0}' does not match that of the other data source(s).\n" +
                                                          "All datasets load in one operation must share the same schema.",
                                                              ((IDataset)inFClass).Name), Properties.Resources.ApplicationName,
                                                              MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(string.Format("Shape type of '{0}' does not match that of target dataset '{1}'.",
                                                      ((IDataset)inFClass).Name, _targetDataset.Name), Properties.Resources.ApplicationName,
                                                      MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    MessageBox.Show(string.Format("'{0}' is not a feature class.", InputData), Properties.Resources.ApplicationName,
                                                          MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Returns null when the name cannot be opened as a catalog object or when what it opens is
        /// not a feature class. Callers treat null as "not a feature class".
        /// </summary>
        private IFeatureClass GetFeatureClass(string fullName)
        {
            IGxObject inDs;
            if (GxGisqConnectionFileFactory.TryOpenCatalogObject(fullName, out inDs))
            {
                return inDs.InternalObjectName.Open() as IFeatureClass;
            }
            return null;
        }

        /// <summary>
        /// Records which workspace factory type a source came from so CanLoadQuery can require all
        /// sources to share one. Null or empty input is ignored, and a name already under its key
        /// is not added twice.
        /// </summary>
        private void AddToWorkspaceTypeDictionary(string fullName, IFeatureClass fClass)
        {
            if (!string.IsNullOrEmpty(fullName) && fClass != null)
            {
                if (_sourceWsTypes == null)
                {
                    _sourceWsTypes = new Dictionary<string, List<string>>();
                }
                // Sources from workspaces made by the same factory class share a key. A source
                // from a different factory class adds a second key, which turns CanLoadQuery
                // false.
                string clsid = ((IDataset)fClass).Workspace.WorkspaceFactory.GetClassID().Value.ToString();
                List<string> datasets;
                if(_sourceWsTypes.TryGetValue(clsid, out datasets))
                {
                    if(!datasets.Contains(fullName))
                    {
                        datasets.Add(fullName);
                    }
                }
                else
                {
                    _sourceWsTypes.Add(clsid, new List<string>() { fullName });
                }
                OnPropertyChanged("CanLoadQuery");
            }
        }

        public ICommand RemoveDataSourceCommand
        {
            get
            {
                if (_removeDataSourceCommand == null)
                {
                    _removeDataSourceCommand = new RelayCommand(RemoveDataSource, param => CanRemoveDataSource);
                }
                return _removeDataSourceCommand;
            }
        }
        private bool CanRemoveDataSource
        {
            get { return !string.IsNullOrEmpty(SelectedDataSource); }
        }
        /// <summary>
        /// Removes the selected source from both the list and the workspace type index. A key is
        /// dropped once its list is empty, so removing the only source of another type makes
        /// CanLoadQuery possible again. The field map is left as it is.
        /// </summary>
        private void RemoveDataSource(object param)
        {
            if (!string.IsNullOrEmpty(SelectedDataSource))
            {
                if(_sourceWsTypes != null)
                {
                    string wsType;
                    // A name is stored under at most one key, since its class has one workspace
                    // factory, so the first key found is the only one.
                    if(!string.IsNullOrEmpty(wsType = (from kv in _sourceWsTypes
                                                          where kv.Value.Contains(SelectedDataSource)
                                                          select kv.Key).FirstOrDefault()))
                    {
                        List<string> dataOfType;
                        if(_sourceWsTypes.TryGetValue(wsType, out dataOfType))
                        {
                            // This is the same list object as dataOfType, so the count check below
                            // sees the removal.
                            _sourceWsTypes[wsType].Remove(SelectedDataSource);
                            if (dataOfType.Count == 0)
                            {
                                _sourceWsTypes.Remove(wsType);
                            }
                        }
                        else
                        {
                            _sourceWsTypes.Remove(wsType);
                        }
                    }
                }

                DataSources.Remove(SelectedDataSource);
                OnPropertyChanged("DataSources");
            }
        }

        /// <summary>
        /// No lazy creation here, so the map stays null until BuildFieldMap first runs. Callers
        /// check for null before use.
        /// </summary>
        public ObservableCollection<FieldPair> FieldMap
        {
            get { return _fieldMap; }
            set
            {
                if (value != _fieldMap)
                {
                    _fieldMap = value;
                    OnPropertyChanged("FieldMap");
                    OnPropertyChanged("CanActivateQuery");
                }
            }
        }

        public ICommand FieldMapResetCommand
        {
            get
            {
                if (_fieldMapResetCommand == null)
                {
                    _fieldMapResetCommand = new RelayCommand(FieldMapReset, param => CanFieldMapReset);
                }
                return _fieldMapResetCommand;
            }
        }
        private bool CanFieldMapReset
        {
            get { return FieldMap != null && FieldMap.Any(); }
        }
        /// <summary>
        /// Rebuilds the map from the first source and discards any user choices. With no sources,
        /// or if the first cannot be opened, BuildFieldMap gets null and produces target-only pairs
        /// with no source.
        /// </summary>
        private void FieldMapReset(object param)
        {
            IFeatureClass sourceFClass = null;
            if (DataSources.Any())
            {
                sourceFClass = GetFeatureClass(DataSources.First());
            }
            BuildFieldMap(_targetFClass, sourceFClass);
        }

        /// <summary>
        /// Fills the map in place, clearing the existing collection rather than replacing it, so
        /// views bound to FieldMap keep the same instance. Each editable target field from
        /// GetFields gets a pair. With a source, pairs are left-joined on lowercase name plus field
        /// type, so unmatched target fields still appear with an empty source. Returns whether any
        /// pair was produced.
        /// </summary>
        private bool BuildFieldMap(IFeatureClass targetFClass, IFeatureClass sourceFClass = null)
        {
            if (_fieldMap == null)
            {
                _fieldMap = new ObservableCollection<FieldPair>();
            }
            else
            {
                _fieldMap.Clear();
            }

            if (targetFClass != null)
            {
                List<IField> targetFields = GetFields(targetFClass);
                // With no source, every pair has only the target side, so CanActivateQuery stays
                // false until a source field is chosen.
                if (sourceFClass == null)
                {
                    foreach (IField tf in targetFields)
                    {
                        if (tf.Editable)
                        {
                            FieldPair fp = new FieldPair() { TargetField = tf.Name, TargetFieldType = tf.Type };
                            _fieldMap.Add(fp);
                        }
                    }
                }
                else
                {
                    List<IField> sourceFields = (sourceFClass != null) ? GetFields(sourceFClass) : new List<IField>();
                    // Name and type must both match. For example, target POP (integer) and source
                    // pop (double) do not pair, because the lowercase names agree but the types
                    // differ.
                    var joined = targetFields.Where(tf => tf.Editable).GroupJoin(sourceFields, tf => new { TARGET_FIELD = tf.Name.ToLower(), TYPE = tf.Type },
                                                                   sf => new { TARGET_FIELD = sf.Name.ToLower(), TYPE = sf.Type }, (tf, temp) => new { tf, temp })
                                                            .SelectMany(a => a.temp.DefaultIfEmpty(), (a, t) => new {a.tf, t})
                                                            .ToList();
                    foreach (var af in joined)
                    {
                        FieldPair fp;
                        if(af.t == null)
                        {
                            fp = new FieldPair();
                            fp.TargetField = af.tf.Name;
                            fp.TargetFieldType = af.tf.Type;
                            // Candidate list for the user to pick from: every source field whose
                            // type equals the target's. For example, target POP (integer) against
                            // source fields name (string) and CODE (integer) gives POP the
                            // candidates [CODE] and no preselected field.
                            fp.SourceFields = sourceFields.Where(f => f.Type == af.tf.Type).Select(f => f.Name).ToList();
                        }
                        else
                        {
                            fp = new FieldPair();
                            fp.TargetField = af.tf.Name;
                            fp.TargetFieldType = af.tf.Type;
                            fp.SourceField = af.t.Name;
                            fp.SourceFieldType = af.t.Type;
                            fp.SourceFields = sourceFields.Where(f => f.Type == af.tf.Type).Select(f => f.Name).ToList();
                        }
                        _fieldMap.Add(fp);
                    }
                }
                
            }

            // The map was edited directly instead of through the setter, so its dependents are
            // raised here by hand.
            OnPropertyChanged("FieldMap");
            OnPropertyChanged("CanActivateQuery");
            OnPropertyChanged("CanLoadQuery");
            return _fieldMap.Any();
        }

        /// <summary>
        /// Lists a class's fields minus the object ID and geometry fields and the class's own shape
        /// length and area fields. Both field maps and schema checks work on this filtered list.
        /// </summary>
        private List<IField> GetFields(IFeatureClass fClass)
        {
            List<IField> fields = new List<IField>();
            if (fClass != null)
            {
                IField field;
                IFields classFields = fClass.Fields;
                int shapeLengthIndex = -1;
                try
                {
                    // When the class has no length field, or the lookup throws, the index stays -1
                    // and no field is skipped for it. FindField also returns -1 for a name it
                    // cannot find.
                    var lengthField = fClass.LengthField;
                    if (lengthField != null)
                    {
                        shapeLengthIndex = classFields.FindField(lengthField.Name);
                    }
                }
                catch
                {
                    shapeLengthIndex = -1;
                }

                int shapeAreaIndex = -1;
                try
                {
                    var areaField = fClass.AreaField;
                    if (areaField != null)
                    {
                        shapeAreaIndex = classFields.FindField(areaField.Name);
                    }
                }
                catch
                {
                    shapeAreaIndex = -1;
                }

                for (int idx = 0; idx < classFields.FieldCount; idx++)
                {
                    field = classFields.get_Field(idx);
                    if (field.Type == esriFieldType.esriFieldTypeOID || field.Type == esriFieldType.esriFieldTypeGeometry || idx == shapeLengthIndex || idx == shapeAreaIndex)
                    {
                        continue;
                    }
                    fields.Add(field);
                }
            }
            return fields;
        }

        public bool LoadAll
        {
            get { return _loadAll; }
            set
            {
                if (value != _loadAll)
                {
                    _loadAll = value;
                    OnPropertyChanged("LoadAll");
                }
            }
        }

        public bool LoadQuery
        {
            get { return _loadQuery; }
            set
            {
                if (value != _loadQuery)
                {
                    _loadQuery = value;
                    OnPropertyChanged("LoadQuery");
                }
            }
        }

        /// <summary>
        /// True only when every added source comes from one workspace factory type and at least one
        /// source exists. For example, two sources under one key give true, while sources under two
        /// keys give false. A null dictionary is treated as a single type.
        /// </summary>
        public bool CanLoadQuery
        {
            get
            {
                return (_sourceWsTypes == null || _sourceWsTypes.Count == 1) && (DataSources != null && DataSources.Any());
            }
        }

        public ICommand QueryBuilderCommand
        {
            get
            {
                if (_queryBuilderCommand == null)
                {
                    _queryBuilderCommand = new RelayCommand(QueryBuilder, param => CanQueryBuilder);
                }
                return _queryBuilderCommand;
            }
        }

        private bool CanQueryBuilder
        {
            // The builder opens only when the query option is chosen and there is a source to
            // build against.
            get { return LoadQuery && (DataSources != null && DataSources.Any()); }
        }

        /// <summary>
        /// Opens the query builder modally for the selected source, or the first source if none is
        /// selected. A non-empty where clause returned on close becomes QueryText, while an empty
        /// one keeps the previous text. Failures to open or build are swallowed silently and leave
        /// QueryText unchanged.
        /// </summary>
        private void QueryBuilder(object param)
        {
            try
            {
                string dsName = string.IsNullOrEmpty (SelectedDataSource) ? DataSources.First() : SelectedDataSource;
                IGxObject source;
                if(GxGisqConnectionFileFactory.TryOpenCatalogObject(dsName, out source))
                {
                    IFeatureClass dsFClass = source.InternalObjectName.Open() as IFeatureClass;
                    if (dsFClass != null)
                    {
                        QueryBuilderWindow qryBldWin = new QueryBuilderWindow();
                        // Owned by this view model's window and centred on it, so the builder
                        // stays above the wizard.
                        qryBldWin.Owner = this._window;
                        qryBldWin.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        QueryBuilderViewModel qbVM = new QueryBuilderViewModel(dsFClass);
                        qryBldWin.DataContext = qbVM;
                        // The handler is attached before ShowDialog because ShowDialog blocks
                        // until the builder window closes.
                        qbVM.CloseQueryBuilderEvent += whereClause =>
                            {
                                qryBldWin.Close();
                                if (!string.IsNullOrEmpty(whereClause))
                                {
                                    QueryText = whereClause;
                                    OnPropertyChanged("QueryText");
                                }
                            };

                        qryBldWin.ShowDialog();

                    }
                }
            }
            catch
            { }
        }

        public string QueryText
        {
            get { return _queryText; }
            set
            {
                if (value != _queryText)
                {
                    _queryText = value;
                    OnPropertyChanged("QueryText");
                }
            }
        }

        public ICommand BackCommand
        {
            get
            {
                if (_backCommand == null)
                {
                    _backCommand = new RelayCommand(Back, param => CanBack);
                }
                return _backCommand;
            }
        }
        private bool CanBack
        {
            // Back is disabled on the first page and enabled on the other two.
            get { return !InputDataActivated; }
        }
        /// <summary>
        /// Moves back one page. Each page setter switches off the current page, so one assignment
        /// is enough.
        /// </summary>
        private void Back(object param)
        {
            if (QueryActivated)
            {
                FieldMapActivated = true;
            }
            else if (FieldMapActivated)
            {
                InputDataActivated = true;
            }
        }

        public ICommand NextCommand
        {
            get
            {
                if (_nextCommand == null)
                {
                    _nextCommand = new RelayCommand(Next, param => CanNext);
                }
                return _nextCommand;
            }
        }
        public string NextCaption
        {
            // The caption turns to Finish on the last page. The underscore marks the access key.
            get { return (QueryActivated) ? "_Finish" : "_Next >"; }
            
        }
        /// <summary>
        /// Each page gates Next on what the following step needs. The last page uses Error, which
        /// is empty only when a source exists and at least one pair has a source field.
        /// </summary>
        private bool CanNext
        {
            get
            {
                if (InputDataActivated)
                {
                    return CanActivateFieldMap;
                }
                if (FieldMapActivated)
                {
                    return CanActivateQuery;
                }
                return string.IsNullOrEmpty(Error);
            }
        }
        /// <summary>
        /// On the first two pages Next advances one page. On the query page it hands the results to
        /// CloseLoadDataWindowEvent and changes no page state.
        /// </summary>
        private void Next(object param)
        {
            if (InputDataActivated)
            {
                FieldMapActivated = true;
            }
            else if (FieldMapActivated)
            {
                QueryActivated = true;
            }
            else if (QueryActivated)
            {
                // Pairs with no source field are passed on with a null value. Target field names
                // must be unique or ToDictionary throws. The query is passed only when chosen and
                // allowed for the sources.
                CloseLoadDataWindowEvent?.Invoke(DataSources.ToList(), FieldMap.ToDictionary(fm => fm.TargetField, fm => fm.SourceField), LoadQuery && CanLoadQuery ? QueryText : null);
            }
            
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(Cancel);
                }
                return _cancelCommand;
            }
        }
        /// <summary>
        /// All-null arguments signal to listeners that nothing should be loaded.
        /// </summary>
        private void Cancel(object param)
        {
            CloseLoadDataWindowEvent?.Invoke(null, null, null);
        }

        /// <summary>
        /// Reflects the value cached by the Error getter, so it changes only after Error has been
        /// read.
        /// </summary>
        public string ErrorMessage
        {
            get { return !string.IsNullOrEmpty(_error) ? _error : null; }
        }

        /// <summary>
        /// Runs both checks in turn, and the data source message overrides the field message when
        /// both fail. Reading this property updates _error and raises ErrorMessage when the text
        /// changes.
        /// </summary>
        public string Error
        {
            get
            {
                string error = null;

                if (FieldMap == null || !FieldMap.Any(fm => !string.IsNullOrEmpty(fm.SourceField)))
                {
                    error = "Please select some source fields";
                }

                if (DataSources == null || !DataSources.Any())
                {
                    error = "Please select some source data";
                }

                if (error != _error)
                {
                    _error = error;
                    OnPropertyChanged("ErrorMessage");
                }

                return _error;
            }
        }

        /// <summary>
        /// Per-property validation for IDataErrorInfo. Only FieldMap and DataSources can return a
        /// message, and any other name returns null, meaning valid. Unlike Error, it does not touch
        /// the cached error.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;

                switch (columnName)
                {
                    case "FieldMap":
                        if (FieldMap == null || !FieldMap.Any(fm => !string.IsNullOrEmpty(fm.SourceField)))
                        {
                            result = "Please select some source fields";
                        }
                        break;

                    case "DataSources":
                        if (DataSources == null || !DataSources.Any())
                        {
                            result = "Please select some source data";
                        }
                        break;
                }
                
                return result;
            }
        }

        #endregion
    }
}

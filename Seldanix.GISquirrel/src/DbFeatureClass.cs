/*
 * Describes a GISquirrel dataset stored in a relational database and keeps its catalog, schema,
 * table, key and geometry columns, geometry type and spatial reference together. The constructors
 * resolve a connection file, either passed in or found from an ArcObjects workspace path, and then
 * fill the remaining properties from the database through ReadDatasetDetails. Names are stored
 * with a catalog prefix, and data source names are stored bare. QualifyName and UnqualifyName
 * convert between the two forms, using one lazily created database object in _db that all members
 * share. Validation through IDataErrorInfo supports data-bound editing, and CheckFeatureClass and
 * LoadData prepare and fill the target table during an import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.ComponentModel;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;

using Seldanix.GISquirrel;
using System.Runtime.InteropServices;
using System.Data;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Hidden from COM, so only managed callers can use the class.
    /// </summary>
    [ComVisible(false)]
    public class DbFeatureClass : IDataErrorInfo
    {
        /// <summary>
        /// Unknown is the first member, so it is the value DataSourceType holds until something
        /// assigns it.
        /// </summary>
        public enum DataSourceTypeEnum
        {
            Unknown,
            Table,
            View,
            Script
        }

        #region Members
        /// <summary>
        /// Source of Catalog and of every database object built here; the validators treat null as
        /// "no database chosen".
        /// </summary>
        private ConnectionFile _connectionFile;
        /// <summary>
        /// Created on first need from _connectionFile by DbFactory and reused by the name helpers,
        /// the schema lookups and ReadDatasetDetails; cleared or rebuilt when ConnectionFile
        /// changes.
        /// </summary>
        private DbBaseClass _db;

        /// <summary>
        /// Held in catalog-qualified form, for example gis.roads, because the Name setter and the
        /// ConnectionFile setter both pass it through QualifyName.
        /// </summary>
        private string _name = string.Empty;
        /// <summary>
        /// These two defaults are fetched from the database on first read; null means not fetched
        /// yet.
        /// </summary>
        private string _userDefaultSchema;
        private string _globalDefaultSchema;
        /// <summary>
        /// Holds the bare table name, because the DataSource setter strips any catalog and schema
        /// prefix.
        /// </summary>
        private string _dataSource = string.Empty;
        /// <summary>
        /// Empty or null makes LutSchema fall back to DataSourceSchema.
        /// </summary>
        private string _lutSchema;

        /// <summary>
        /// Column rows cached by HasDoubleColumn on first use, so the table definition is read from
        /// the database once per instance.
        /// </summary>
        private DataRow[] _schemaRows;
        /// <summary>
        /// Tri-state caches: null means not checked yet, and the HasShape properties fill each one
        /// once.
        /// </summary>
        private Nullable<bool> _hasShapeLengthColumn;
        private Nullable<bool> _hasShapeAreaColumn;
        #endregion

        #region Properties
        /// <summary>
        /// Written only by the constructors and the ConnectionFile setter, from the connection
        /// file's Database, and used as the leading part of qualified names.
        /// </summary>
        internal string Catalog { get; private set; } = string.Empty;
        internal string EditingGroup { get; set; } = string.Empty;
        internal string DataSourceSchema { get; set; } = string.Empty;
        internal string IdColumn { get; set; } = string.Empty;
        internal string GeometryColumn { get; set; } = string.Empty;
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves everything empty so that a caller, for example a binding form, can fill the
        /// properties later; the validators then report what is still missing.
        /// </summary>
        public DbFeatureClass() { }

        /// <summary>
        /// Delegates with a null dataset name, so no details are read from the database.
        /// </summary>
        public DbFeatureClass(ConnectionFile connectionFile)
            : this(connectionFile, null)
        { }

        public DbFeatureClass(ConnectionFile connectionFile, string datasetName)
        {
            // A null connection file leaves the instance empty instead of throwing.
            if (connectionFile != null)
            {
                _connectionFile = connectionFile;
                Catalog = connectionFile.Database;
                _name = datasetName;

                // The name is first stored as given. When the database returns details it is
                // replaced through the Name setter in qualified form.
                if (!string.IsNullOrEmpty(datasetName))
                {
                    // if a dataset name is specified, read dataset details from LUT tables
                    ReadDatasetDetails(connectionFile, datasetName);
                }
            }
        }

        /// <summary>
        /// Builds the instance from a map layer. The layer must pass the GISquirrel check and its
        /// workspace must resolve to a non-empty connection file path; otherwise an
        /// ArgumentException carries the dataset name.
        /// </summary>
        public DbFeatureClass(IGeoFeatureLayer geoFeatureLayer)
        {
            try
            {
                if (geoFeatureLayer == null || geoFeatureLayer.FeatureClass == null)
                {
                    throw new ArgumentNullException("geoFeatureLayer and geoFeatureLayer.FeatureClass cannot be null", "geoFeatureLayer");
                }

                IDataset dataset = (IDataset)geoFeatureLayer.FeatureClass;

                // Rejects layers from other data sources before any connection file is opened.
                if (!GISquirrelUtilities.IsGISquirrelLayer(geoFeatureLayer))
                {
                    throw new ArgumentException(String.Format("{0} is not a GISquirrel dataset", dataset.Name));
                }

                // Get the Connection file name from the featureclass workspace name
                string fileName = GISquirrelUtilities.PathName(dataset.Workspace);

                // Here only an empty path is rejected. The two constructors below also require the
                // file to exist on disk.
                if (!String.IsNullOrEmpty(fileName))
                {
                    _connectionFile = new ConnectionFile(fileName, false);
                    Catalog = this.ConnectionFile.Database;
                    ReadDatasetDetails(_connectionFile, dataset.Name);
                }
                else
                {
                    throw new ArgumentException(String.Format("{0} is not a GISquirrel dataset", dataset.Name));
                }
            }
            catch
            {
                // Rethrows the original exception unchanged, so the stack trace is kept.
                throw;
            }
        }

        /// <summary>
        /// Same flow as the layer constructor, but starts from a dataset and requires the workspace
        /// path to name an existing file.
        /// </summary>
        public DbFeatureClass(IDataset dataset)
        {
            if (dataset == null)
            {
                throw new ArgumentNullException("dataset");
            }
            try
            {
                // Get the Connection file name from the featureclass workspace name
                string fileName = GISquirrelUtilities.PathName(dataset.Workspace);

                // Checking the file first means a workspace that is not backed by a connection
                // file is reported as "not a GISquirrel dataset".
                if (System.IO.File.Exists(fileName))
                {
                    _connectionFile = new ConnectionFile(fileName, false);
                    Catalog = this.ConnectionFile.Database;
                    ReadDatasetDetails(_connectionFile, dataset.Name);
                }
                else
                {
                    throw new ArgumentException(String.Format("{0} is not a GISquirrel dataset", dataset.Name));
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Same flow as the dataset constructor, reached through the feature class's IDataset
        /// interface.
        /// </summary>
        public DbFeatureClass(IFeatureClass fClass)
        {
            if (fClass == null)
            {
                throw new ArgumentNullException("fClass");
            }
            try
            {
                IDataset dataset = fClass as IDataset;

                // Get the Connection file name from the featureclass workspace name
                string fileName = GISquirrelUtilities.PathName(dataset.Workspace);

                if (System.IO.File.Exists(fileName))
                {
                    _connectionFile = new ConnectionFile(fileName, false);
                    Catalog = this.ConnectionFile.Database;
                    ReadDatasetDetails(_connectionFile, dataset.Name);
                }
                else
                {
                    throw new ArgumentException(String.Format("{0} is not a GISquirrel dataset", dataset.Name));
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Copies one dataset's metadata from the database into this instance. Nothing happens when
        /// the connection file or name is missing. _connectionFile and Catalog must already be set,
        /// because the property setters used below qualify and unqualify against them.
        /// </summary>
        private void ReadDatasetDetails(ConnectionFile connectionFile, string datasetName)
        {
            if (connectionFile != null && !String.IsNullOrEmpty(datasetName))
            {
                try
                {
                    DbFeatureClass fClass = new DbFeatureClass(connectionFile);

                    // The database object is built from the field _connectionFile, which each
                    // caller assigns before calling this method.
                    if (_db == null)
                    {
                        _db = DbFactory.CreateDb(_connectionFile);
                    }

                    // The connection is open only around the single DatasetDetails query.
                    _db.OpenConnection();
                    fClass = _db.DatasetDetails(datasetName);
                    _db.CloseConnection();
                    // A null result, for an unknown dataset, leaves the current property values
                    // unchanged.
                    if (fClass != null)
                    {
                        // The schema is assigned before Name and DataSource, because their setters
                        // strip schema prefixes using DataSourceSchema.
                        DataSourceSchema = fClass.DataSourceSchema;
                        Name = fClass.Name;
                        EditingGroup = fClass.EditingGroup;
                        DataSource = fClass.DataSource;
                        DataSourceType = fClass.DataSourceType;
                        IdColumn = fClass.IdColumn;
                        GeometryColumn = fClass.GeometryColumn;
                        // A missing spatial reference is replaced by one built with
                        // ArcObjectsUtilitiesClass, so SpatialReference validation passes after a
                        // successful read.
                        SpatialReference = fClass.SpatialReference != null ? fClass.SpatialReference : ArcObjectsUtilitiesClass.CreateSpatialReference(0);
                        GeometryType = fClass.GeometryType;
                        SpatialIndexName = fClass.SpatialIndexName;
                        LutSchema = fClass.LutSchema;
                        LutName = fClass.LutName;
                    }
                }
                catch
                {
                    throw;
                }
            }
        }
        #endregion

        #region Name quailification methods
        /// <summary>
        /// Rebuilds a name as catalog, optional schema and bare name, joined with dots. Example:
        /// with Catalog gis, DataSourceSchema dbo and input dbo.roads, the result is gis.roads when
        /// addSchema is false and gis.dbo.roads when it is true. Null or empty input is returned as
        /// is.
        /// </summary>
        private string QualifyName(string dbFeatureClassName, bool addSchema)
        {
            if (!string.IsNullOrEmpty(dbFeatureClassName))
            {
                StringBuilder fullName = new StringBuilder();

                // An empty Catalog leaves out the catalog part, so the result starts with the
                // schema or the bare name.
                if (!string.IsNullOrEmpty(Catalog))
                {
                    fullName.Append(Catalog).Append(".");
                }
                if (addSchema && !string.IsNullOrEmpty(DataSourceSchema))
                {
                    fullName.Append(DataSourceSchema).Append(".");
                }
                // Existing prefixes are stripped first, so qualifying an already qualified name
                // does not repeat them.
                fullName.Append(UnqualifyName(dbFeatureClassName));

                return fullName.ToString();
            }
            return dbFeatureClassName;
        }

        /// <summary>
        /// Strips at most one leading catalog prefix and then at most one schema prefix, each
        /// followed by the database's separator. Example: with Catalog gis, schema dbo, a separator
        /// of "." and identifiers whose quoted forms differ, gis.dbo.roads becomes roads. The name
        /// is returned unchanged when there is no connection file.
        /// </summary>
        private string UnqualifyName(string dbFClassName)
        {
            if (!String.IsNullOrEmpty(dbFClassName) && _connectionFile != null)
            {
                if (_db == null)
                {
                    _db = DbFactory.CreateDb(_connectionFile);
                }

                // The catalog is stripped before the schema, because in a qualified name the
                // schema comes after the catalog.
                if (!string.IsNullOrEmpty(Catalog))
                {
                    // try with quoted catalog/database
                    string quoteDatabase = _db.QuoteIdentifier(Catalog);
                    // The quoted form is tried first. The unquoted form is tried only when the
                    // quoted one does not match, so only one prefix is removed.
                    if (dbFClassName.StartsWith(quoteDatabase + _db.SchemaSeparator))
                    {
                        // Removes the identifier together with its separator, leaving the next
                        // part as the start of the string.
                        dbFClassName = dbFClassName.Remove(0, quoteDatabase.Length + _db.SchemaSeparator.Length);
                    }
                    else
                    {
                        // try with unquoted catalog/database
                        string unquoteDatabase = _db.UnquoteIdentifier(Catalog);
                        if (dbFClassName.StartsWith(unquoteDatabase + _db.SchemaSeparator))
                        {
                            dbFClassName = dbFClassName.Remove(0, unquoteDatabase.Length + _db.SchemaSeparator.Length);
                        }
                    }
                }
                // Same two-form test for the schema, run on what remains after the catalog step.
                if (!string.IsNullOrEmpty(DataSourceSchema))
                {
                    // try with quoted data source schema
                    string quoteSchema = _db.QuoteIdentifier(DataSourceSchema);
                    if (dbFClassName.StartsWith(quoteSchema + _db.SchemaSeparator))
                    {
                        dbFClassName = dbFClassName.Remove(0, quoteSchema.Length + _db.SchemaSeparator.Length);
                    }
                    else
                    {
                        // try with unquoted schema
                        string unquoteSchema = _db.UnquoteIdentifier(DataSourceSchema);
                        if (dbFClassName.StartsWith(unquoteSchema + _db.SchemaSeparator))
                        {
                            dbFClassName = dbFClassName.Remove(0, unquoteSchema.Length + _db.SchemaSeparator.Length);
                        }
                    }
                }
            }

            return dbFClassName;
        }
        #endregion

        #region DataSet methods
        /// <summary>
        /// Checks for presence of specified column in table definition
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        private bool HasDoubleColumn(string columnName)
        {
            // The column list is loaded once and reused by both HasShape properties.
            if (_schemaRows == null)
            {
                DataView columns = Db.TableColumns(this);
                if (columns != null)
                {
                    _schemaRows = columns.Table.AsEnumerable().ToArray();
                }
            }
            // Column names are compared without regard to case. SingleOrDefault throws if two rows
            // match and gives null if none match.
            DataRow row = _schemaRows.SingleOrDefault(r => String.Equals(r.Field<string>("COLUMN_NAME"), columnName, StringComparison.CurrentCultureIgnoreCase));
            // A missing column counts as false, and so does a column that exists but whose field
            // type is not double.
            return row != null ? Db.GetField(row).Type == esriFieldType.esriFieldTypeDouble : false;
        }

        /// <summary>
        /// Prepares the target table of an import and returns whether the import may go ahead. A
        /// missing table gives true. An existing table is dropped and gives true, either after a
        /// Yes in the prompt or at once when showMsg is false. Answering No gives false and keeps
        /// the table.
        /// </summary>
        internal bool CheckFeatureClass(bool showMsg = true)
        {
            bool retVal = false;
            // Uses its own database object instead of _db, so opening and closing here does not
            // affect the shared instance.
            DbBaseClass db = DbFactory.CreateDb(_connectionFile);

            try
            {
                db.OpenConnection();

                // The existence check and the drop use unquoted schema and table names, while the
                // prompt shows the qualified name.
                if (db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Table,
                    db.UnquoteIdentifier(DataSourceSchema),
                    db.UnquoteIdentifier(_dataSource)))
                {
                    if (!showMsg || MessageBox.Show("Table " + db.QualifyTableName(DataSourceSchema, _dataSource, true)
                        + " already exists. If you import to this table the original version will be deleted.\n\nDo you wish to continue?"
                        , Seldanix.GISquirrel.Properties.Resources.ApplicationName
                        , MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Drop the target table
                        db.DeleteTable(db.UnquoteIdentifier(DataSourceSchema), db.UnquoteIdentifier(_dataSource), true);

                        // Reached only after the drop returns, so an exception from DeleteTable
                        // propagates instead of returning true.
                        retVal = true;
                    }
                    else
                    {
                        retVal = false;
                    }
                }
                else
                {
                    retVal = true;
                }

                return retVal;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs on success and on exceptions, so the connection is closed in every case.
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Passes this instance, the source names, the field map, the filter and the optional
        /// status bar to the database object and returns its result unchanged.
        /// </summary>
        internal int LoadData(List<string> sourceFullNames, Dictionary<string, string> fieldMap, string whereClause, IStatusBar statusBar = null)
        {
            return Db.LoadData(this, sourceFullNames, fieldMap, whereClause, statusBar);
        }
        #endregion

        #region Misc methods
        /// <summary>
        /// Computed on first read from the column named by the ShapeLengthColumn resource, and then
        /// cached for the lifetime of the instance.
        /// </summary>
        internal bool HasShapeLengthColumn
        {
            get
            {
                if (!_hasShapeLengthColumn.HasValue)
                {
                    _hasShapeLengthColumn = HasDoubleColumn(Properties.Resources.ShapeLengthColumn);
                }
                return _hasShapeLengthColumn.Value;
            }
        }

        /// <summary>
        /// Same caching as HasShapeLengthColumn, but for the ShapeAreaColumn resource column.
        /// </summary>
        internal bool HasShapeAreaColumn
        {
            get
            {
                if (!_hasShapeAreaColumn.HasValue)
                {
                    _hasShapeAreaColumn = HasDoubleColumn(Properties.Resources.ShapeAreaColumn);
                }
                return _hasShapeAreaColumn.Value;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Changing the connection moves the stored name to the new catalog and replaces the
        /// database object. Assigning the same reference again does nothing.
        /// </summary>
        internal ConnectionFile ConnectionFile
        {
            get { return _connectionFile; }
            set
            {
                // Null clears the name, catalog, database object and cached user schema.
                // DataSourceSchema, the global default schema and the other properties are kept.
                if (value == null)
                {
                    _name = null;
                    _connectionFile = value;
                    Catalog = null;
                    _name = null;
                    _db = null;
                    _userDefaultSchema = null;
                }
                else if (value != _connectionFile)
                {
                    // The old catalog prefix is stripped while _connectionFile and _db still refer
                    // to the old connection, because UnqualifyName matches against them.
                    if (!string.IsNullOrEmpty(Catalog) && !string.IsNullOrEmpty(_name))
                    {
                        _name = UnqualifyName(_name); // unqualify name before connectionFile property changed
                    }

                    _connectionFile = value;
                    Catalog = _connectionFile.Database;
                    // Re-prefixes with the new catalog. Example: gis.roads becomes roads and then
                    // gis2.roads when the new database is gis2.
                    _name = QualifyName(_name, false);

                    _db = DbFactory.CreateDb(_connectionFile);
                    // This reads the user schema from a fresh object without calling
                    // OpenConnection, unlike the UserDefaultSchema getter.
                    _userDefaultSchema = _db != null ? _db.UserDefaultSchema : null;
                }
            }
        }

        /// <summary>
        /// Lazily creates the shared database object; it stays null while there is no connection
        /// file.
        /// </summary>
        internal DbBaseClass Db
        {
            get
            {
                if (_db == null && _connectionFile != null)
                {
                    _db = DbFactory.CreateDb(_connectionFile);
                }
                return _db;
            }
        }

        /// <summary>
        /// The setter stores the catalog-qualified form, so the getter returns for example
        /// gis.roads and not the text that was assigned.
        /// </summary>
        internal string Name
        {
            get { return _name; }
            set
            {
                _name = QualifyName(value, false);
            }
        }

        /// <summary>
        /// Computed on every read by stripping catalog and schema prefixes from the stored name.
        /// </summary>
        internal string UnqualifiedName
        {
            get { return UnqualifyName(_name); }
        }

        /// <summary>
        /// A single round trip also fills the global default when it is still unset. A null result
        /// from the database causes a fresh query on the next read.
        /// </summary>
        internal string UserDefaultSchema
        {
            // lookup default schema for database user from DB if DataSourceSchema is null
            get
            {
                // Without a connection file the getter returns whatever is cached, which is
                // possibly null, and does not query.
                if (_connectionFile != null && _userDefaultSchema == null)
                {
                    if (_db == null)
                    {
                        _db = DbFactory.CreateDb(_connectionFile);
                    }

                    _db.OpenConnection();
                    _userDefaultSchema = _db.UserDefaultSchema;
                    if (_globalDefaultSchema == null)
                    {
                        _globalDefaultSchema = _db.GlobalDefaultSchema;
                    }
                    _db.CloseConnection();
                }
                return _userDefaultSchema;
            }
        }

        /// <summary>
        /// Mirror of UserDefaultSchema: it fetches the global default on first read and fills the
        /// user default in the same connection when that is still null.
        /// </summary>
        internal string GlobalDefaultSchema
        {
            get
            {
                // lookup global default schema from DB if DataSourceSchema is null
                if (_connectionFile != null && _globalDefaultSchema == null)
                {
                    if (_db == null)
                    {
                        _db = DbFactory.CreateDb(_connectionFile);
                    }

                    _db.OpenConnection();
                    _globalDefaultSchema = _db.GlobalDefaultSchema;
                    if (_userDefaultSchema == null)
                    {
                        _userDefaultSchema = _db.UserDefaultSchema;
                    }
                    _db.CloseConnection();
                }
                return _globalDefaultSchema;
            }
        }

        /// <summary>
        /// Prefixes are stripped on assignment, so CheckFeatureClass and ValidateTableName see a
        /// bare table name.
        /// </summary>
        internal string DataSource
        {
            get { return _dataSource; }
            set { _dataSource = UnqualifyName(value); }
        }

        /// <summary>
        /// Sql that defines the source data, including any filters, bounds etc.
        /// </summary>
        internal string DataSourceSql { get; set; }

        internal DataSourceTypeEnum DataSourceType { get; set; }

        /// <summary>
        /// Checked by ValidateGeometryType and turned into text by the two GeometryTypeString
        /// properties.
        /// </summary>
        internal esriGeometryType GeometryType { get; set; }

        /// <summary>
        /// Fixed at two dimensions, whatever the geometry type.
        /// </summary>
        internal int CoordDimension
        {
            get { return 2; }
        }

        /// <summary>
        /// A new converter is created on each read, and the invariant culture keeps the text
        /// independent of the user's locale.
        /// </summary>
        internal string GeometryTypeString
        {
            get
            {
                GeometryTypeConverter typeConverter = new GeometryTypeConverter();
                return typeConverter.Convert(GeometryType, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture).ToString();
            }
        }

        /// <summary>
        /// OGC form of the geometry type, produced by the static converter method instead of the
        /// IValueConverter path.
        /// </summary>
        internal string GeometryTypeStringOgc
        {
            get
            {
                return GeometryTypeConverter.esriGeometryTypeToStringOgc(GeometryType);
            }
        }

        internal string SpatialIndexName { get; set; }

        internal ISpatialReference SpatialReference { get; set; }

        /// <summary>
        /// The lookup schema defaults to the data source schema until a non-empty value is set.
        /// </summary>
        internal string LutSchema
        {
            get { return String.IsNullOrEmpty(_lutSchema) ? DataSourceSchema : _lutSchema; }
            set { _lutSchema = value; }
        }

        internal string LutName { get; set; }
        #endregion

        #region IDataErrorInfo Members
        /// <summary>
        /// Runs eight checks in a fixed order and puts each message on its own line. All checks
        /// passing gives an empty string. The editing group length is checked only through the
        /// indexer.
        /// </summary>
        public string Error
        {
            get
            {
                string error;
                StringBuilder errorString = new StringBuilder();

                error = ValidateFeatureClassName();
                if (!string.IsNullOrEmpty(error)) { errorString.AppendLine(error); }

                error = ValidateGeometryType();
                if (!string.IsNullOrEmpty(error)) { errorString.AppendLine(error); }

                error = ValidateSpatialReference();
                if (!string.IsNullOrEmpty(error)) { errorString.AppendLine(error); }

                error = ValidateDatabase();
                if (!string.IsNullOrEmpty(error)) { errorString.AppendLine(error); }

                error = ValidateTableSchema();
                if (!string.IsNullOrEmpty(error)) { errorString.AppendLine(error); }

                error = ValidateTableName();
                if (!string.IsNullOrEmpty(error)) { errorString.AppendLine(error); }

                error = ValidateIdColumn();
                if (!string.IsNullOrEmpty(error)) { errorString.AppendLine(error); }

                error = ValidateGeometryColumn();
                if (!string.IsNullOrEmpty(error)) { errorString.AppendLine(error); }

                return errorString.ToString();
            }
        }

        /// <summary>
        /// Maps a bound property name to its validator. Names without a case, and checks that pass,
        /// give null, which the binding treats as valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;

                switch (columnName)
                {
                    case "SpatialReference":
                        result = ValidateSpatialReference();
                        break;
                    case "FeatureClassName":
                        result = ValidateFeatureClassName();
                        break;
                    case "EditingGroup":
                        result = ValidateEditingGroup();
                        break;
                    case "Database":
                        result = ValidateDatabase();
                        break;
                    case "GeometryType":
                        result = ValidateGeometryType();
                        break;
                    case "TableSchema":
                        result = ValidateTableSchema();
                        break;
                    // Both aliases share one check, and TableName and DataSource below do the
                    // same.
                    case "DataSourceSchema":
                        result = ValidateTableSchema();
                        break;
                    case "TableName":
                        result = ValidateTableName();
                        break;
                    case "DataSource":
                        result = ValidateTableName();
                        break;
                    case "IdColumn":
                        result = ValidateIdColumn();
                        break;
                    case "GeometryColumn":
                        result = ValidateGeometryColumn();
                        break;
                    default:
                        break;
                }

                return result;
            }
        }

        /// <summary>
        /// Checks the stored, qualified name, so a connection with no name set fails here.
        /// </summary>
        private string ValidateFeatureClassName()
        {
            if (string.IsNullOrEmpty(_name))
            {
                return "Feature class name required";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The limit is 50 characters. The empty default passes.
        /// </summary>
        private string ValidateEditingGroup()
        {
            if (EditingGroup.Length > 50)
            {
                return "Editing group cannot be more than 50 characters in length";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// After a successful ReadDatasetDetails this passes, because a missing reference is
        /// replaced there.
        /// </summary>
        private string ValidateSpatialReference()
        {
            if (SpatialReference == null)
            {
                return "Spatial reference required";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Fails only while the type is esriGeometryNull; any other type passes.
        /// </summary>
        private string ValidateGeometryType()
        {
            if (GeometryType == esriGeometryType.esriGeometryNull)
            {
                return "Geometry type required";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Only checks that a connection file is set; no connection is attempted.
        /// </summary>
        private string ValidateDatabase()
        {
            if (_connectionFile == null)
            {
                return "Database connection required";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Uses DataSourceSchema directly, not the LutSchema or user default fallbacks.
        /// </summary>
        private string ValidateTableSchema()
        {
            if (string.IsNullOrEmpty(DataSourceSchema))
            {
                return "Table schema required";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Tests the stripped table name that is kept in _dataSource.
        /// </summary>
        private string ValidateTableName()
        {
            if (string.IsNullOrEmpty(_dataSource))
            {
                return "Table name required";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Only checks for a non-empty value; whether the column exists in the table is not
        /// checked.
        /// </summary>
        private string ValidateIdColumn()
        {
            if (string.IsNullOrEmpty(IdColumn))
            {
                return "Id column required";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Same presence-only check as the id column.
        /// </summary>
        private string ValidateGeometryColumn()
        {
            if (string.IsNullOrEmpty(GeometryColumn))
            {
                return "Geometry column required";
            }
            else
            {
                return null;
            }
        }
        #endregion
    }
}

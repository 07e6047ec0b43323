/*
 * Implements the PostgreSQL/PostGIS side of the database layer with Npgsql, over one shared
 * connection that the other methods reuse. The constructor stores the connection file, builds the
 * object-name regex and requires GetPostGisVersion to succeed. After that it can open and close
 * the connection and query pg_catalog for columns, row counts, schemas and object existence. It
 * also reads and writes feature class metadata. It maps PostgreSQL type names to ArcObjects field
 * types and back, and builds quoted, qualified, lower-cased identifiers and ":"-prefixed parameter
 * names. Commands run on the shared connection join _dbTransaction whenever one is set, so queries
 * see uncommitted work in that transaction.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace Seldanix.GISquirrel
{
    internal partial class DbPgsql : DbBaseClass
    {
        /// <summary>
        /// The single shared connection that most queries run on; CreateDbCommand is the one method
        /// here that builds its own.
        /// </summary>
        private NpgsqlConnection _dbConnection;
        /// <summary>
        /// Copy of _dbConnection.State, refreshed in the finally blocks of OpenConnection and
        /// CloseConnection, so it holds the state left by the latest open or close attempt.
        /// </summary>
        private ConnectionState _connectionState;
        private ConnectionFile _connectionFile;
        /// <summary>
        /// When not null, every command created on _dbConnection is enlisted in this transaction
        /// before it executes.
        /// </summary>
        private NpgsqlTransaction _dbTransaction;
        /// <summary>
        /// Cached search schema, filled by OpenConnection and lazily by UserDefaultSchema;
        /// ObjectExistsTransaction reads this field directly.
        /// </summary>
        private string _userDefaultSchema = string.Empty;
        private string _userName = string.Empty;
        private string _fullUserName = string.Empty;

        System.Globalization.CultureInfo _ciUS = new System.Globalization.CultureInfo("en-us");

        private const string _parameterPrefix = ":";

        private string _viewElementName;

        /// <summary>
        /// Filled lazily together with _invalidCharacters by the two properties below, from one
        /// dictionary entry.
        /// </summary>
        private string _invalidStartingCharacters;
        private string _invalidCharacters;
        /// <summary>
        /// Built once in the constructor from the connection file; FormatColumnName and
        /// FormatTableName replace every match with the sanitizer resource string.
        /// </summary>
        private System.Text.RegularExpressions.Regex _invalidObjectNameRegex; // invalid characters for an object (table/view/etc)

        private string _createSpatialIndexErrorMessage;

        internal Dictionary<string, Func<object, object>> DbFeatureClassFields;

        private KeyValuePair<string, string> _updateDbFClass; // pgsql does not allow a table rename in the same query as the rename column query. arg

        /// <summary>
        /// Version fields start at -1, which no real version number has, until they are read.
        /// </summary>
        private int _pgsqlVersionMajor = -1;
        private int _pgsqlVersionMinor = -1;
        private int _postGisVersionMajor = -1;
        private int _postGisVersionMinor = -1;

        private bool _removeDefaultValueFunctions = false; // flag to remove the default value as a function, nextval('...') and apply it to the serial data type, a setting.
        private bool _statisticsForced = false;

        /// <summary>
        /// Sets up the connection object without opening it here, then requires GetPostGisVersion
        /// to return true; otherwise it throws with the host and database in the message, so no
        /// instance exists without PostGIS.
        /// </summary>
        internal DbPgsql(ConnectionFile connectionFile)
        {
            try
            {
                _dbConnection = new NpgsqlConnection();
                _dbConnection.ConnectionString = connectionFile.ConnectionString;
                _connectionState = ConnectionState.Closed;

                _connectionFile = connectionFile;

                // Must run before any Format* call, since those use the regex without a null
                // check.
                _invalidObjectNameRegex = InvalidObjectNameCharacters(_connectionFile);

                if (!GetPostGisVersion())
                    throw new Exception(string.Format("Failed to connect to {0} or PostGIS not found in database", (_dbConnection != null) ? _dbConnection.DataSource + ":" + _dbConnection.Database : "database"));
            }
            catch
            {
                throw;
            }
        }

        #region "Class ConnectionState Management"

        /// <summary>
        /// Opens only when the Open flag is not already set. After opening, it caches the default
        /// schema and then calls UpdateDomainsTableSchema, so both see a live connection.
        /// </summary>
        internal override void OpenConnection()
        {
            if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
            {
                try
                {
                    // Clears all Npgsql pools before the open, so connections left in a pool are
                    // not handed back here.
                    NpgsqlConnection.ClearAllPools();
                    _dbConnection.Open();

                    _userDefaultSchema = GetUserDefaultSchema(_userDefaultSchema);

                    UpdateDomainsTableSchema(true, null);

                    return;
                }
                catch (InvalidOperationException)
                {
                    // ignore, already open/busy
                    return;
                }
                catch (DbException)
                {
                    throw;
                }
                finally
                {
                    // Runs on every path, including the swallowed exception, so _connectionState
                    // matches the real connection.
                    _connectionState = _dbConnection.State;
                }
            }
        }

        /// <summary>
        /// Closes only if the Open flag is set; calling it on a closed connection does nothing
        /// except refresh _connectionState.
        /// </summary>
        internal override void CloseConnection()
        {
            if (_dbConnection != null)
            {
                try
                {
                    if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                        _dbConnection.Close();

                    return;
                }
                catch
                {
                    throw;
                }
                finally
                {
                    _connectionState = _dbConnection.State;
                }
            }
        }
        #endregion

        #region "Strings and Data Types"

        /// <summary>
        /// Type used for the generated id column, an auto-incrementing integer in PostgreSQL.
        /// </summary>
        protected override string IdFieldType { get { return "serial"; } }
        /// <summary>
        /// default text data type without lengths (varchar)
        /// </summary>
        /// <returns></returns>
        protected override string TextFieldType { get { return "varchar"; } }
        /// <summary>
        /// default on create, some unspecified length ... varchar (50)
        /// </summary>
        protected override string DefaultTextFieldType { get { return "varchar(50)"; } }
        protected override string DefaultDateFieldType { get { return "timestamp"; } }
        protected override string GeometryFieldType { get { return "geometry"; } }
        protected override string XMLDataType { get { return "xml"; } }
        /// <summary>
        /// Lazy lookup keyed by the runtime type. The first successful read fills both character
        /// sets, so the InvalidStartingCharacters getter then reads a cached value. If the
        /// dictionary has no entry, the field stays null and null is returned.
        /// </summary>
        protected override string InvalidCharacters
        {
            get
            {
                KeyValuePair<string, string> invalidCharactersKVP;
                if (string.IsNullOrEmpty(_invalidCharacters) && InvalidCharactersDictionary.TryGetValue(GetType(), out invalidCharactersKVP))
                {
                    _invalidStartingCharacters = invalidCharactersKVP.Key;
                    _invalidCharacters = invalidCharactersKVP.Value;
                }
                return _invalidCharacters;
            }
        }

        /// <summary>
        /// Mirror of InvalidCharacters; either getter loads both fields from the same entry.
        /// </summary>
        protected override string InvalidStartingCharacters
        {
            get
            {
                KeyValuePair<string, string> invalidCharactersKVP;
                if (String.IsNullOrEmpty(_invalidStartingCharacters) && InvalidCharactersDictionary.TryGetValue(GetType(), out invalidCharactersKVP))
                {
                    _invalidStartingCharacters = invalidCharactersKVP.Key;
                    _invalidCharacters = invalidCharactersKVP.Value;
                }
                return _invalidStartingCharacters;
            }
        }
        #endregion

        #region "Identifiers and Metadata"

        /// <summary>
        /// PostgreSQL double quotes make an identifier case-sensitive; QuoteIdentifier and
        /// UnquoteIdentifier use these markers.
        /// </summary>
        internal override string QuotePrefix { get { return "\""; } }

        internal override string QuoteSuffix { get { return "\""; } }

        internal override string SchemaSeparator { get { return "."; } }

        internal override string IdColumnName { get { return "gid"; } }   // pgsql .. +1

        internal override string GeometryColumnName { get { return "the_geom"; } } // pgsql is "the_geom" + 1

        /// <summary>
        /// Reads the metadata column of the feature class registry row whose name matches, with the
        /// name passed as a parameter. It returns an empty string when the connection is not open,
        /// no row matches, or the value is SQL NULL. It does not open the connection itself.
        /// </summary>
        internal override string GetMetadata(string dbFeatureClassName)
        {
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        string pNameName = ParameterName(_featureClassNameColumn);

                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        cmd.CommandText = "SELECT " +
                                          QuoteIdentifier(_featureClassMetadataColumn) + " FROM " +
                                          QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) + " WHERE " +
                                          QuoteIdentifier(_featureClassNameColumn) + " = " + pNameName;
                        cmd.Parameters.Add(new NpgsqlParameter(pNameName, dbFeatureClassName));
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;

                        var result = cmd.ExecuteScalar();
                        if (result != null && !result.Equals(DBNull.Value))
                            return result.ToString();
                    }
                }
                return string.Empty;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Updates the registry row's metadata, typed as xml so the server receives it as an xml
        /// value. If the connection is closed or no row has that name, nothing is written and no
        /// error is raised.
        /// </summary>
        internal override void SetMetadata(string dbFeatureClassName, string metadata)
        {
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;

                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        string pMetadataName = ParameterName(_featureClassMetadataColumn);
                        string pNameName = ParameterName(_featureClassNameColumn);
                        cmd.CommandText = "UPDATE " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) +
                                          " SET " + QuoteIdentifier(_featureClassMetadataColumn) + " = " + pMetadataName +
                                          " WHERE " + QuoteIdentifier(_featureClassNameColumn) + " = " + pNameName;
                        // Explicit NpgsqlDbType.Xml is needed because a plain string parameter
                        // would be sent as text.
                        cmd.Parameters.Add(new NpgsqlParameter(pMetadataName, NpgsqlDbType.Xml) { Value = metadata });
                        cmd.Parameters.Add(new NpgsqlParameter(pNameName, dbFeatureClassName));

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region "Up-front Properties"

        /// <summary>
        /// Lazily resolved. If the first lookup yields an empty string, every later read tries
        /// again.
        /// </summary>
        internal override string UserDefaultSchema
        {
            get
            {
                if (string.IsNullOrEmpty(_userDefaultSchema))
                    _userDefaultSchema = GetUserDefaultSchema(_userDefaultSchema);

                return _userDefaultSchema;
            }
        }

        /// <summary>
        /// "public" is PostgreSQL's default schema; the registry, OGC metadata and domains tables
        /// are all expected there.
        /// </summary>
        internal override string GlobalDefaultSchema { get { return "public"; } }

        internal override string FeatureClassTableSchema { get { return "public"; } }

        internal override string OgcMetadataTableSchema { get { return "public"; } }

        internal override string DomainsTableSchema { get { return FeatureClassTableSchema; } }

        internal override string UserName
        {
            get
            {
                if (string.IsNullOrEmpty(_userName))
                {
                    try
                    {
                        // if env var "NWUSERNAME" exists, use that user name
                        _userName = Environment.GetEnvironmentVariable("NWUSERNAME", EnvironmentVariableTarget.User);
                        if (string.IsNullOrEmpty(_userName))
                            _userName = Environment.UserName;
                    }
                    catch
                    {
                        // Reading FullUserName fills _fullUserName, which the next lines then use
                        // directly.
                        if (FullUserName.Contains("\\"))
                            _userName = _fullUserName.Substring(_fullUserName.LastIndexOf("\\") + 1);
                        else
                            _userName = _fullUserName;
                    }
                }

                return _userName;
            }
        }

        internal override string FullUserName
        {
            get
            {
                if (string.IsNullOrEmpty(_fullUserName))
                {
                    try
                    {
                        var currentIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
                        if (_connectionFile.AuthenticationType == AuthenticationType.WindowsAuthentication ||
                            string.IsNullOrEmpty(_connectionFile.Username))
                        {
                            _fullUserName = currentIdentity.Name;
                            GetUserGroups(currentIdentity);
                        }
                        else
                        {
                            _fullUserName = _connectionFile.Username;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                return _fullUserName;
            }
        }
        #endregion

        #region "Misc"
        internal override bool CanBulkUpdate { get { return true; } }

        /// <summary>
        /// Reports the live driver state, not the cached _connectionState; with no connection
        /// object it reports Closed.
        /// </summary>
        internal override ConnectionState ConnectionState
        {
            get
            {
                if (_dbConnection != null)
                    return _dbConnection.State;

                return ConnectionState.Closed;
            }
        }
        #endregion

        /// <summary>
        /// Builds a command on a new, unopened NpgsqlConnection from the given file instead of the
        /// shared one, plus an adapter over that command. Opening and disposing that connection is
        /// the caller's job. On any exception both outputs are null and false is returned.
        /// </summary>
        internal override bool CreateDbCommand(ConnectionFile connFile, string commandText, out IDbCommand command, out IDbDataAdapter adapter)
        {
            try
            {
                var cmd = new NpgsqlCommand(commandText);
                cmd.Connection = new NpgsqlConnection(connFile.ConnectionString);
                adapter = new NpgsqlDataAdapter(cmd);

                command = cmd;

                return true;
            }
            catch
            {
                command = null;
                adapter = null;

                return false;
            }
        }

        /// <summary>
        /// ParameterName gives the placeholder name. SourceColumn keeps the raw column name so a
        /// data adapter can map row values to the parameter.
        /// </summary>
        internal override IDataParameter CreateParameter(string columnName, object columnValue, string udtTypeName = null)
        {
            return new NpgsqlParameter(ParameterName(columnName), columnValue) { SourceColumn = columnName };
        }

        internal override IDataParameter CreateParameter(string columnName, DbType columnType, string udtTypeName = null)
        {
            return new NpgsqlParameter(ParameterName(columnName), columnType) { SourceColumn = columnName };
        }
        #region "Top-level objects and API phun"

        /// <summary>
        /// Lower-cases the name only when it carries no surrounding quotes and
        /// PreserveIdentifierCase is off. For example, Roads becomes roads while "Roads" keeps its
        /// case, because unquoted PostgreSQL names fold to lower case. Then, if sanitize is true,
        /// it replaces regex matches. Null or empty input is returned unchanged.
        /// </summary>
        internal override string FormatColumnName(string identifier, bool sanitize = true)
        {
            if (!string.IsNullOrEmpty(identifier))
            {
                // force all identifiers to lower case
                string unquote = UnquoteIdentifier(identifier);
                if (identifier.Equals(unquote) && !Properties.Settings.Default.PreserveIdentifierCase)
                    identifier = identifier.ToLower();

                // remove invalid characters from identifier
                if (sanitize)
                    identifier = _invalidObjectNameRegex.Replace(identifier, Properties.Resources.DbObjectNameSanitizer);

            }
            return identifier;
        }

        /// <summary>
        /// Applies the FormatColumnName rules to each of the db, schema and table parts separately,
        /// then rejoins the non-empty parts with ".". For example, Public.Roads becomes
        /// public.roads. Null or empty input is returned unchanged.
        /// </summary>
        internal override string FormatTableName(string identifier, bool sanitize = true)
        {
            if (!string.IsNullOrEmpty(identifier))
            {
                string db;
                string owner;
                string table;

                ParseTableName(identifier, out db, out owner, out table);

                var sb = new System.Text.StringBuilder();
                string unquote;

                if (!string.IsNullOrEmpty(db))
                {
                    unquote = UnquoteIdentifier(db);
                    if (db.Equals(unquote) && !Properties.Settings.Default.PreserveIdentifierCase)
                        db = db.ToLower();

                    if (sanitize)
                        db = _invalidObjectNameRegex.Replace(db, Properties.Resources.DbObjectNameSanitizer);

                    sb.Append(db);
                }

                if (!string.IsNullOrEmpty(owner))
                {
                    unquote = UnquoteIdentifier(owner);
                    if (owner.Equals(unquote) && !Properties.Settings.Default.PreserveIdentifierCase)
                        owner = owner.ToLower();

                    if (sanitize)
                        owner = _invalidObjectNameRegex.Replace(owner, Properties.Resources.DbObjectNameSanitizer);

                    // The separator is added only if an earlier part was written, so a missing db
                    // part gives "schema.table" with no leading dot.
                    sb.Append((sb.Length > 0) ? SchemaSeparator : string.Empty).Append(owner);
                }

                if (!string.IsNullOrEmpty(table))
                {
                    unquote = UnquoteIdentifier(table);
                    if (table.Equals(unquote) && !Properties.Settings.Default.PreserveIdentifierCase)
                        table = table.ToLower();

                    if (sanitize)
                        table = _invalidObjectNameRegex.Replace(table, Properties.Resources.DbObjectNameSanitizer);

                    sb.Append((sb.Length > 0) ? SchemaSeparator : string.Empty).Append(table);
                }
                return sb.ToString();
            }
            return identifier;
        }

        /// <summary>
        /// Splits on "." with no quote awareness, so a dot inside a quoted name also splits. Three
        /// parts give db, schema and table; two give schema and table; one gives just the table.
        /// With four or more parts, db and schema stay null and tableName keeps the whole string.
        /// fullName must not be null, because Split is called on it.
        /// </summary>
        internal override void ParseTableName(string fullName, out string dbName, out string ownerName, out string tableName)
        {
            dbName = null;
            ownerName = null;
            tableName = fullName;

            // ignore any validity test on the actual string split db.schema.table
            string[] names = fullName.Split(new[] { SchemaSeparator }, System.StringSplitOptions.None);
            switch (names.Length)
            {
                case 3:
                    dbName = names[0];
                    ownerName = names[1];
                    tableName = names[2];
                    break;
                case 2:
                    ownerName = names[0];
                    tableName = names[1];
                    break;
                case 1:
                    tableName = names[0];
                    break;
            }
        }

        /// <summary>
        /// Example: ("public", "roads") gives "public"."roads" with both parts quoted; an empty
        /// schema gives just "roads" in quotes. With quote false the same layout is built without
        /// quote marks.
        /// </summary>
        internal override string QualifyTableName(string schema, string table, bool quote = true)
        {
            if (quote)
                return ((string.IsNullOrEmpty(schema)) ? string.Empty : QuoteIdentifier(schema) + SchemaSeparator) + QuoteIdentifier(table);
            else
                return ((string.IsNullOrEmpty(schema)) ? string.Empty : schema + SchemaSeparator) + table;
        }

        /// <summary>
        /// With schema, table and column all set, the quoted form is "s"."t"."c"; with schema and
        /// table both empty it is just the quoted column.
        /// </summary>
        internal override string QualifyColumnName(string schema, string table, string column, bool quote = true)
        {
            if (quote)
                return ((string.IsNullOrEmpty(schema)) ? string.Empty : QuoteIdentifier(schema) + SchemaSeparator) +
                    ((string.IsNullOrEmpty(table)) ? ((string.IsNullOrEmpty(schema)) ? string.Empty : SchemaSeparator) : QuoteIdentifier(table) + SchemaSeparator) +
                    QuoteIdentifier(column);
            else
                return ((string.IsNullOrEmpty(schema)) ? string.Empty : schema + SchemaSeparator) +
                    ((string.IsNullOrEmpty(table)) ? ((string.IsNullOrEmpty(schema)) ? string.Empty : SchemaSeparator) : table + SchemaSeparator) +
                    column;
        }

        /// <summary>
        /// Prefixes ":" to the result of SanitizeObjectName(name, false), lower-cased unless
        /// PreserveIdentifierCase is set. The same input therefore always yields the same
        /// placeholder, and names differing only by case collide when lower-casing applies.
        /// </summary>
        internal override string ParameterName(string name)
        {
            // force parameter names to lower case
            return _parameterPrefix + ((Properties.Settings.Default.PreserveIdentifierCase) ? SanitizeObjectName(name, false) : SanitizeObjectName(name, false).ToLower());
        }

        /// <summary>
        /// Converts one row shaped like TableColumns output into an ArcObjects field. DATA_TYPE is
        /// the pg_type name, so internal names such as int4 or bpchar occur. It returns null for
        /// geometry, for any unlisted type and on any exception; callers must skip null fields.
        /// </summary>
        internal override ESRI.ArcGIS.Geodatabase.IField GetField(DataRow dr)
        {
            try
            {
                var fldEdit = new ESRI.ArcGIS.Geodatabase.FieldClass() as ESRI.ArcGIS.Geodatabase.IFieldEdit;
                fldEdit.Name = dr.Field<string>("COLUMN_NAME");

                // GetColumnDefault reduces the raw default expression first; each numeric branch
                // sets a default only if TryParse succeeds.
                string DefaultValue = GetColumnDefault(dr.Field<string>("COLUMN_DEFAULT"));

                double tryDouble;
                string DataType = dr.Field<string>("DATA_TYPE");
                switch (DataType)
                {
                    case "uuid":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeGUID;
                        break;
                    case "int2":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger;
                        if (!string.IsNullOrEmpty(DefaultValue))
                        {
                            short tryshort = 0;
                            if (short.TryParse(DefaultValue, out tryshort))
                                fldEdit.DefaultValue = tryshort;
                        }
                        break;
                    case "smallint":
                    case "smallserial":
                    // These types get the small-integer type but no default value, unlike int2.
                    case "bit":
                    case "bool":
                    case "boolean":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger;
                        break;
                    case "int4":
                    case "integer":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger;
                        if (!string.IsNullOrEmpty(DefaultValue))
                        {
                            int tryint = 0;
                            if (int.TryParse(DefaultValue, out tryint))
                                fldEdit.DefaultValue = tryint;
                        }
                        break;
                    case "serial":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger;
                        break;
                    case "bpchar":
                    case "char":
                    case "character":
                    case "varchar":
                    case "character varying":
                    case "text":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString;
                        // The check covers DBNull, because information_schema gives no maximum
                        // length for text or unbounded varchar.
                        if (dr["CHARACTER_MAXIMUM_LENGTH"] != DBNull.Value && dr["CHARACTER_MAXIMUM_LENGTH"] != null)
                        {
                            fldEdit.Length = Convert.ToInt32(dr["CHARACTER_MAXIMUM_LENGTH"]);
                            // A length of -1 is widened to Int32.MaxValue, so it is treated as
                            // unlimited.
                            if (fldEdit.Length == -1)
                                fldEdit.Length = Int32.MaxValue;
                        }
                        if (!string.IsNullOrEmpty(DefaultValue))
                            fldEdit.DefaultValue = DefaultValue;
                        break;
                    case "numeric":
                    case "money":
                    case "float4":
                    case "real":
                    case "float8":
                    case "double precision":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble;
                        tryDouble = 0;
                        if (!string.IsNullOrEmpty(DefaultValue))
                        {
                            // Invariant culture is used because PostgreSQL writes numeric defaults
                            // with a "." decimal separator, for example 3.5, regardless of the
                            // client locale.
                            if (double.TryParse(DefaultValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tryDouble))
                                fldEdit.DefaultValue = tryDouble;
                        }
                        break;
                    case "timestamp":
                    case "timestamptz":
                    case "date":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDate;
                        if (!string.IsNullOrEmpty(DefaultValue))
                        {
                            DateTime trydate = new DateTime();
                            // DateTime.TryParse uses the current culture; a parsed date is stored
                            // in the ArcObjects date form.
                            if (DateTime.TryParse(DefaultValue, out trydate))
                                fldEdit.DefaultValue = ArcObjectsUtilitiesClass.DotNetDateTimeToEsriDateTimeDefault(trydate);
                        }
                        break;
                    case "xml":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString;
                        break;
                    case "int8":
                    case "bigint":
                        // Mapped to double with precision 19 and scale 0 so 64-bit values fit; the
                        // default is parsed as long.
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble;
                        fldEdit.Precision = 19;
                        fldEdit.Scale = 0;
                        if (!string.IsNullOrEmpty(DefaultValue))
                        {
                            long trylong = 0;
                            if (long.TryParse(DefaultValue, out trylong))
                                fldEdit.DefaultValue = trylong;
                        }
                        break;
                    case "bigserial":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger;
                        break;
                    case "bytea":
                    case "varbit":
                        fldEdit.Type = ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeBlob;
                        break;
                    case "ST_geometry":
                    case "geometry":
                        // geometry type fields are managed separate from regular columns
                        fldEdit = null;
                        break;
                    default:
                        fldEdit = null;
                        break;
                }

                // Nullability comes from the IS_NULLABLE text, where only "YES" counts as
                // nullable.
                if (fldEdit != null)
                    fldEdit.IsNullable = dr.Field<string>("IS_NULLABLE").Equals("YES");

                return fldEdit;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the PostgreSQL type used to create a column of the given ArcObjects type. An
        /// empty string means no mapping, as for blob, raster and any unlisted type, and callers
        /// must handle that case.
        /// </summary>
        internal override string ConvertEsriToDbFieldType(ESRI.ArcGIS.Geodatabase.esriFieldType fieldType, int fieldLength = 0)
        {
            try
            {
                switch (fieldType)
                {
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeRaster:
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeBlob:
                        return string.Empty;
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeGUID:
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeGlobalID:
                        return "uuid";
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDate:
                        return "timestamp";
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble:
                        return "float8";
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSingle:
                        // Single precision is widened to float8 as well.
                        return "float8";
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeGeometry:
                        return GeometryFieldType;
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger:
                        return "int4";
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger:
                        return "int2";
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeOID:
                        return "int4";
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString:
                        // For example, a string field of length 20 gives "varchar(20)". A length
                        // of 0 or below gives the bare type, which PostgreSQL treats as unbounded.
                        if (fieldLength > 0)
                            return String.Format("{0}({1})", _textFieldTypeReplaceLengthRegex.Replace(TextFieldType, string.Empty), fieldLength);
                        else
                            return _textFieldTypeReplaceLengthRegex.Replace(TextFieldType, string.Empty);  // extensible format types don't have length
                    case ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeXML:
                        return XMLDataType;
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Lists the columns of one table or view straight from pg_catalog, ordered by column
        /// number. The connection is opened if needed and closed again in finally, but only if it
        /// was Closed on entry. With no connection object it returns an empty view.
        /// </summary>
        internal override DataView TableColumns(DbFeatureClass dbFClass)
        {
            var dt = new DataTable();
            if (_dbConnection != null)
            {
                var prevConnectionState = _dbConnection.State;
                try
                {
                    if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                        _dbConnection.Open();

                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;

                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        string pSchema = ParameterName("tableSchema");
                        string pTable = ParameterName("tableName");
                        // attnum > 0 skips system columns and attisdropped hides dropped ones.
                        // IS_NULLABLE is 'NO' also when a domain type adds NOT NULL. The length
                        // and precision columns come from the information_schema helper functions,
                        // so they match information_schema.columns.
                        cmd.CommandText =
                            "SELECT n.nspname AS \"TABLE_SCHEMA\"," +
                            "c.relname AS \"TABLE_NAME\"," +
                            "a.attname AS \"COLUMN_NAME\"," +
                            "a.attnum AS \"ORDINAL_POSITION\"," +
                            "pg_get_expr(ad.adbin, ad.adrelid) AS \"COLUMN_DEFAULT\"," +
                            "CASE WHEN a.attnotnull OR (t.typtype ='d' AND t.typnotnull) THEN 'NO'::text ELSE 'YES'::text END AS \"IS_NULLABLE\"," +
                            "t.typname AS \"DATA_TYPE\"," +
                            "(information_schema._pg_char_max_length(information_schema._pg_truetypid(a.*,t.*),information_schema._pg_truetypmod(a.*,t.*)))::integer AS \"CHARACTER_MAXIMUM_LENGTH\"," +
                            "(information_schema._pg_char_octet_length(information_schema._pg_truetypid(a.*,t.*),information_schema._pg_truetypmod(a.*,t.*)))::integer AS \"CHARACTER_OCTET_LENGTH\"," +
                            "(information_schema._pg_numeric_precision(information_schema._pg_truetypid(a.*,t.*),information_schema._pg_truetypmod(a.*,t.*)))::integer AS \"NUMERIC_PRECISION\" " +
                            "FROM pg_attribute a " +
                            "JOIN pg_class c ON a.attrelid = c.oid " +
                            "JOIN pg_namespace n ON c.relnamespace = n.oid " +
                            "JOIN pg_type t ON a.atttypid = t.oid " +
                            "LEFT JOIN pg_attrdef ad ON a.attrelid = ad.adrelid AND a.attnum = ad.adnum " +
                            "WHERE a.attnum > 0 AND NOT a.attisdropped AND n.nspname = " + pSchema + " AND c.relname = " + pTable + " ORDER BY a.attnum";
                        // The schema and table are compared as plain strings with no unquoting
                        // here, so callers must pass bare names.
                        cmd.Parameters.Add(new NpgsqlParameter(pSchema, dbFClass.DataSourceSchema));
                        cmd.Parameters.Add(new NpgsqlParameter(pTable, dbFClass.DataSource));

                        using (var sqlAdapt = new NpgsqlDataAdapter(cmd))
                        {
                            sqlAdapt.Fill(dt);
                        }
                    }
                    return dt.DefaultView;
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if (prevConnectionState == ConnectionState.Closed && _dbConnection != null && _dbConnection.State != ConnectionState.Closed)
                        _dbConnection.Close();
                }
            }
            return dt.DefaultView;
        }


        /// <summary>
        /// For tables it reads pg_class.reltuples, the planner's row estimate kept by VACUUM and
        /// ANALYZE, which avoids a full scan. Other source types get an exact COUNT(*). It returns
        /// -1 when the connection is not open or any error occurs.
        /// </summary>
        internal override int FeatureCount(DbFeatureClass dbFClass)
        {
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;

                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        if (dbFClass.DataSourceType == DbFeatureClass.DataSourceTypeEnum.Table)
                        {
                            string pSchema = ParameterName("tableSchema");
                            string pTable = ParameterName("tableName");

                            cmd.CommandText =
                                "SELECT c.reltuples FROM pg_class c JOIN pg_namespace n ON c.relnamespace = n.oid " +
                                "WHERE n.nspname = " + pSchema + " AND c.relname = " + pTable;
                            // Quotes are stripped because pg_class and pg_namespace store names
                            // without them.
                            cmd.Parameters.Add(new NpgsqlParameter(pSchema, UnquoteIdentifier(dbFClass.DataSourceSchema)));
                            cmd.Parameters.Add(new NpgsqlParameter(pTable, UnquoteIdentifier(dbFClass.DataSource)));
                        }
                        else
                        {
                            cmd.CommandText = "SELECT COUNT(*) FROM " + QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource);
                        }
                        // reltuples is floating point; Convert.ToInt32 rounds it to the nearest
                        // integer.
                        return Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch
            {
                // ignore
            }
            return -1;
        }

        /// <summary>
        /// Adds a quote on each side only where one is missing, so applying it twice changes
        /// nothing. For example, "roads with only a leading quote gets just the closing one. Null
        /// or empty input is returned unchanged.
        /// </summary>
        internal override string QuoteIdentifier(string identifier)
        {
            if (!string.IsNullOrEmpty(identifier))
            {
                if (!identifier.StartsWith(QuotePrefix))
                    identifier = QuotePrefix + identifier;

                if (!identifier.EndsWith(QuoteSuffix))
                    identifier = identifier + QuoteSuffix;
            }

            return identifier;
        }

        /// <summary>
        /// Removes at most one quote mark from each end; inner quotes are kept.
        /// </summary>
        internal override string UnquoteIdentifier(string identifier)
        {
            if (!string.IsNullOrEmpty(identifier))
            {
                if (identifier.StartsWith(QuotePrefix))
                    identifier = identifier.Remove(0, QuotePrefix.Length);

                if (identifier.EndsWith(QuoteSuffix))
                    identifier = identifier.Remove(identifier.Length - QuoteSuffix.Length, QuoteSuffix.Length);
            }
            return identifier;
        }

        /// <summary>
        /// Counts pg_class rows of the requested kind by schema and name: 'r' is an ordinary table,
        /// 'v' a view and 'm' a materialized view. It returns false if the connection is not open,
        /// and rethrows database errors.
        /// </summary>
        internal override bool ObjectExistsTransaction(ObjectTypes objType, string objectSchema, string objectName)
        {
            try
            {
                if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;

                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        // An empty schema falls back to the cached _userDefaultSchema field, not
                        // the lazy property.
                        if (string.IsNullOrEmpty(objectSchema))
                            objectSchema = _userDefaultSchema;

                        string pSchema = ParameterName("objectSchema");
                        string pName = ParameterName("objectName");

                        switch (objType)
                        {
                            case ObjectTypes.Table:
                                cmd.CommandText = "SELECT count(*) AS N FROM pg_class c JOIN pg_namespace n ON c.relnamespace = n.oid WHERE c.relkind = 'r' AND n.nspname = " + pSchema + " AND c.relname = " + pName;
                                break;
                            case ObjectTypes.View:
                                cmd.CommandText = "SELECT count(*) AS N FROM pg_class c JOIN pg_namespace n ON c.relnamespace = n.oid WHERE c.relkind IN ('v','m') AND n.nspname = " + pSchema + " AND c.relname = " + pName;
                                break;
                            case ObjectTypes.Both:
                                cmd.CommandText = "SELECT count(*) AS N FROM pg_class c JOIN pg_namespace n ON c.relnamespace = n.oid WHERE c.relkind IN ('r','v','m') AND n.nspname = " + pSchema + " AND c.relname = " + pName;
                                break;
                        }

                        cmd.Parameters.Add(new NpgsqlParameter(pSchema, objectSchema));
                        cmd.Parameters.Add(new NpgsqlParameter(pName, objectName));
                        return (Convert.ToInt32(cmd.ExecuteScalar()) > 0);
                    }
                }
            }
            catch 
            {
                throw;
            }
            return false;
        }

        /// <summary>
        /// Returns user-visible schemas in a table whose SCHEMA_NAME is a case-sensitive primary
        /// key, so callers can Find by name. It returns null when the connection is not open or the
        /// query fails.
        /// </summary>
        internal override DataTable GetSchemas()
        {
            try
            {
                if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;

                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        cmd.CommandText =
                            "SELECT nspname AS \"SCHEMA_NAME\" FROM pg_namespace " +
                            "WHERE nspname NOT IN ('information_schema', 'pg_catalog') AND nspname !~ 'pg_toast' AND nspname !~ 'pg_temp'";

                        using (var sqlAdapt = new NpgsqlDataAdapter(cmd))
                        {
                            var dt = new DataTable("Schemas");
                            dt.CaseSensitive = true;
                            dt.Columns.Add(new DataColumn("SCHEMA_NAME", typeof(string)));
                            dt.PrimaryKey = new DataColumn[] { dt.Columns[0] }; // needed for find and sort

                            sqlAdapt.Fill(dt);
                            return dt;
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Keys are matched case-insensitively; bool and bit values are turned into their string
        /// form.
        /// </summary>
        private readonly Dictionary<string, Func<object, object>> _typeDict = new Dictionary<string, Func<object, object>>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "bool",     v => v.ToString() },
            { "bit",      v => v.ToString() },
        };
    }
}

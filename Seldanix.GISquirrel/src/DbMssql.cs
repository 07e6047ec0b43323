/*
 * Adapts the generic database layer to SQL Server. It holds one shared SqlConnection, built from a
 * connection file with MARS switched on, along with its state and an optional current transaction,
 * and supplies SQL Server type names, bracket quoting, name parsing and sanitizing, parameter
 * creation and catalog queries. Most query methods follow the same path: check that the shared
 * connection is open, create a command, enlist it in _dbTransaction when one is set, apply the
 * configured command timeout, build the text from quoted identifiers and @-prefixed parameters,
 * and execute. OpenConnection must run first for GetMetadata, SetMetadata, FeatureCount and
 * ObjectExistsTransaction, which otherwise return empty, do nothing, return -1 or return false.
 * TableColumns instead opens the connection itself and closes it again when it found it closed.
 * Choices between catalog queries read _databaseVersion, and SQL Server 2000 is served from the
 * older system tables.
 */
namespace Seldanix.GISquirrel
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Globalization;
    using System.Linq;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    using ESRI.ArcGIS.ADF;
    using ESRI.ArcGIS.esriSystem;
    using ESRI.ArcGIS.Framework;
    using ESRI.ArcGIS.DataSourcesGDB;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;

    using Seldanix.GISquirrel.Properties;

    /// <summary>
    /// Concrete Spatial RDBMS implementation of the abstract <c>DbBaseClass</c> for <c>Microsoft SQLServer</c>.
    /// </summary>
    /// <seealso cref="Seldanix.GISquirrel.DbBaseClass" />
    internal abstract partial class DbMssql : DbBaseClass
    {
        /// <summary>
        /// The name of the element to be used to create views as text.
        /// </summary>
        private string _viewElementName = null;

        /// <summary>
        /// The database type specific characters that must not be used at the start of, or anywhere in, unquoted names in sql
        /// </summary>
        private string _invalidStartingCharacters, _invalidCharacters;

        /// <summary>
        /// An object of type <see cref="MssqlVersion"/> used to indicate which version of Sql Server
        /// is targeted by the current database connection.
        /// </summary>
        protected MssqlVersion _databaseVersion = MssqlVersion.UnknownVersion;

        /// <summary>
        /// Indicates whether the connected database instance is Microsoft SQL Azure
        /// </summary>
        private bool? _isAzure = null;

        /// <summary>
        /// The user default schema
        /// </summary>
        private string _userDefaultSchema = string.Empty;

        /// <summary>
        /// The user name
        /// </summary>
        private string _userName = string.Empty;

        /// <summary>
        /// The full name of the user (domain\username) under which GISquirrel is currently running.
        /// </summary>
        private string _fullUserName = string.Empty;

        protected CultureInfo _ciUS = new CultureInfo("en-us");

        /// <summary>
        /// Built once in the constructor from the connection file. FormatColumnName and
        /// FormatTableName replace every match in each name part with the sanitizer resource text.
        /// </summary>
        private Regex _invalidObjectNameRegex;


        /// <summary>
        /// SQLConnection that will be used to execute queries against our target geodatabase.
        /// </summary>
        protected SqlConnection _dbConnection;

        /// <summary>
        /// Connection state of internal <see cref="_dbConnection"/> <c>SQLConnection</c> object.
        /// </summary>
        protected ConnectionState _connectionState;

        /// <summary>
        /// Connection file associated with current connection. Required for retrieving connection parameters of the source geodatabase that are not part of <see cref="_dbConnection"/>.
        /// </summary>
        protected ConnectionFile _connectionFile;

        /// <summary>
        /// Transaction.
        /// </summary>
        protected SqlTransaction _dbTransaction;

        /// <summary>
        /// Parameter name prefix for use in <c>SQLConnection</c> command objects.
        /// </summary>
        protected const string _parameterPrefix = @"@";

        /// <summary>
        /// Derived classes supply these: how a feature's values become parameters of a command, and
        /// how an envelope becomes query text for a feature class.
        /// </summary>
        protected abstract void AddParametersToFeatureCommand(SqlCommand command, DbParametersMssql dbParameters, DbFeatureClass dbFClass, IFeature feature, bool insertPk, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEdeditedBy, bool insertLastEditedDate);
        protected abstract string GetBoundingQuery(IEnvelope envelope, DbFeatureClass dbFClass);

        /// <summary>
        /// Builds the shared connection from the connection file's string with
        /// MultipleActiveResultSets forced on, so a command can run while another command's reader
        /// is still open on the same connection. The connection is not opened here, and the cached
        /// state starts as Closed until OpenConnection runs.
        /// </summary>
        internal DbMssql(ConnectionFile connectionFile)
        {
            try
            {
                this._dbConnection = new SqlConnection();
                // A malformed connection string throws here, and the exception leaves the
                // constructor as it was raised.
                SqlConnectionStringBuilder connStrBld = new SqlConnectionStringBuilder(connectionFile.ConnectionString);
                //MARS
                connStrBld.MultipleActiveResultSets = true;
                
                this._dbConnection.ConnectionString = connStrBld.ConnectionString;
                this._connectionState = System.Data.ConnectionState.Closed;
                this._connectionFile = connectionFile;

                // Must come after _connectionFile is assigned, because the regex is built from
                // that field rather than from the argument.
                _invalidObjectNameRegex = InvalidObjectNameCharacters(_connectionFile);
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// Does nothing when there is no connection or it is already open. Otherwise it opens,
        /// loads the user's default schema into the cache and calls UpdateDomainsTableSchema. The
        /// finally block copies the live state into _connectionState whether or not any step threw.
        /// </summary>
        internal override void OpenConnection()
        {
            if (this._dbConnection != null && (this._dbConnection.State & System.Data.ConnectionState.Open) != System.Data.ConnectionState.Open)
            {
                try
                {
                    // Empties every connection pool in the process, not only the pool for this
                    // connection string, so this open creates a new physical connection rather
                    // than reusing a pooled one.
                    SqlConnection.ClearAllPools();
                    this._dbConnection.Open();

                    // The current cached value is passed in and the result replaces it.
                    // ObjectExistsTransaction reads this field directly, so schema defaulting
                    // there depends on this step having run.
                    _userDefaultSchema = GetUserDefaultSchema(_userDefaultSchema);

                    UpdateDomainsTableSchema(true, null);

                }
                catch (InvalidOperationException)
                {
                    // Ignored only when the connection did open; a failed open is passed on.
                    if ((_dbConnection.State & System.Data.ConnectionState.Open) != System.Data.ConnectionState.Open)
                        throw;
                }
                catch (DbException)
                {
                    throw;
                }
                finally
                {
                    // Keeps the cached state in step with the real one even after a failed open or
                    // a failed step after the open.
                    this._connectionState = _dbConnection.State;
                }
            }
        }

        /// <summary>
        /// Closes only a connection that is open and leaves a null connection alone. The finally
        /// block records the resulting state, so _connectionState reads Closed after a successful
        /// close.
        /// </summary>
        internal override void CloseConnection()
        {
            if (this._dbConnection != null)
            {
                try
                {
                    if ((this._dbConnection.State & System.Data.ConnectionState.Open) == System.Data.ConnectionState.Open)
                    {
                        this._dbConnection.Close();
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    this._connectionState = _dbConnection.State;
                }
            }
        }

        /// <summary>
        /// New key columns use SQL Server identity numbering that starts at 1 and steps by 1.
        /// </summary>
        protected override string IdFieldType => "int IDENTITY(1,1)";

        /// <summary>
        /// SQL Server 2000 has no nvarchar(max), so it gets nvarchar(4000), the largest sized
        /// nvarchar. ConvertEsriToDbFieldType parses this text to find its length part, so either
        /// form must keep its length in parentheses.
        /// </summary>
        protected override string TextFieldType => DatabaseVersion() == MssqlVersion.Sql2000 ? "nvarchar(4000)" : "nvarchar(max)";

        protected override string DefaultTextFieldType => "nvarchar(50)";

        protected override string DefaultDateFieldType => "datetime";

        /// <summary>
        /// SQL Server 2000 has no xml type, so XML fields fall back to NTEXT there.
        /// </summary>
        protected override string XMLDataType => DatabaseVersion() == MssqlVersion.Sql2000 ? "NTEXT" : "XML";

        /// <summary>
        /// Loaded lazily from InvalidCharactersDictionary, keyed by the runtime type, so a derived
        /// class can have its own entry. A single lookup fills both fields: the Key holds the
        /// starting set and the Value holds the general set. When the type has no entry, the field
        /// stays unset and the lookup is tried again on each read.
        /// </summary>
        protected override string InvalidCharacters
        {
            get
            {
                KeyValuePair<string, string> invalidCharSet;
                if (string.IsNullOrEmpty(_invalidCharacters) && InvalidCharactersDictionary.TryGetValue(GetType(), out invalidCharSet))
                {
                    _invalidStartingCharacters = invalidCharSet.Key;
                    _invalidCharacters = invalidCharSet.Value;
                }
                return _invalidCharacters;
            }
        }

        /// <summary>
        /// Mirrors InvalidCharacters. Either getter fills both fields, so whichever is read first
        /// also loads the other.
        /// </summary>
        protected override string InvalidStartingCharacters
        {
            get
            {
                KeyValuePair<string, string> invalidCharSet;
                if (string.IsNullOrEmpty(_invalidStartingCharacters) && InvalidCharactersDictionary.TryGetValue(GetType(), out invalidCharSet))
                {
                    _invalidStartingCharacters = invalidCharSet.Key;
                    _invalidCharacters = invalidCharSet.Value;
                }
                return _invalidStartingCharacters;
            }
        }

        /// <summary>
        /// QuoteIdentifier and UnquoteIdentifier add or strip these only at the two ends of a name.
        /// </summary>
        internal override string QuotePrefix => "[";

        internal override string QuoteSuffix => "]";

        /// <summary>
        /// Used both to split and to join: ParseTableName splits on it, and the Qualify methods and
        /// FormatTableName join with it.
        /// </summary>
        internal override string SchemaSeparator => ".";


        internal override string IdColumnName => "id";

        internal override string GeometryColumnName => "geom";

        /// <summary>
        /// Reads the metadata column of the registry row in the dbo feature class table whose name
        /// matches the parameter. It returns empty when the connection is not open, when no row
        /// matches (ExecuteScalar gives null) or when the stored value is NULL (DBNull). If several
        /// rows match, ExecuteScalar takes the first one returned.
        /// </summary>
        internal override String GetMetadata(string dbFeatureClassName)
        {
            try
            {
                if ((this._dbConnection.State & System.Data.ConnectionState.Open) == System.Data.ConnectionState.Open)
                {
                    using (SqlCommand sqlCmd = _dbConnection.CreateCommand())
                    {
                        // The name is built once and used both in the text and in the parameter,
                        // so the placeholder and the parameter always agree.
                        var featureClassNmParam = ParameterName(_featureClassNameColumn);
                        sqlCmd.CommandTimeout = Settings.Default.CommandTimeout;

                        sqlCmd.CommandText = "SELECT " + QuoteIdentifier(_featureClassMetadataColumn)
                                + " FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName)
                                + " WHERE " + QuoteIdentifier(_featureClassNameColumn) + " = " + featureClassNmParam;

                        sqlCmd.Parameters.Add(new SqlParameter(featureClassNmParam, dbFeatureClassName));

                        // SqlClient refuses to run a command on a connection with a pending local
                        // transaction unless the command is enlisted in it, so every query method
                        // here sets this before executing.
                        if (_dbTransaction != null)
                        {
                            sqlCmd.Transaction = this._dbTransaction;
                        }

                        var metaData = sqlCmd.ExecuteScalar();

                        if (metaData != null && !(metaData.Equals(DBNull.Value)))
                        {
                            return metaData.ToString();
                        }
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
        /// Writes the metadata for the named feature class with a parameterized UPDATE. When the
        /// connection is not open it does nothing and raises no error. When no row has that name,
        /// zero rows change and no error follows, because the affected count is not checked.
        /// </summary>
        internal override void SetMetadata(string dbFeatureClassName, string metadata)
        {
            try
            {
                if ((this._dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (SqlCommand sqlCmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            sqlCmd.Transaction = _dbTransaction;
                        }

                        sqlCmd.CommandTimeout = Settings.Default.CommandTimeout;

                        // With the dbo schema, the text takes the form UPDATE [dbo].[table] SET
                        // [metadataColumn]=@metadataColumn WHERE [nameColumn]=@nameColumn, and
                        // both values travel as parameters.
                        sqlCmd.CommandText = string.Format("UPDATE {0} SET {1}={2} WHERE {3}={4}",
                            QualifyTableName(FeatureClassTableSchema, FeatureClassTableName),
                            QuoteIdentifier(_featureClassMetadataColumn), ParameterName(_featureClassMetadataColumn),
                            QuoteIdentifier(_featureClassNameColumn), ParameterName(_featureClassNameColumn));

                        // ParameterName is called again for the same columns, so these names must
                        // match the placeholders built above for the values to bind.
                        sqlCmd.Parameters.Add(new SqlParameter(ParameterName(_featureClassMetadataColumn), metadata));
                        sqlCmd.Parameters.Add(new SqlParameter(ParameterName(_featureClassNameColumn), dbFeatureClassName));

                        sqlCmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        internal override string FeatureClassTableSchema => @"dbo";

        internal override string OgcMetadataTableSchema => @"dbo";

        /// <summary>
        /// The domains table uses the same schema as the feature class table, so both resolve to
        /// dbo.
        /// </summary>
        internal override string DomainsTableSchema => FeatureClassTableSchema;

        /// <summary>
        /// Asks the database again on every read while the cached value is empty, so an empty
        /// answer is never kept for good.
        /// </summary>
        internal override string UserDefaultSchema
        {
            get
            {
                if (string.IsNullOrEmpty(_userDefaultSchema))
                {
                    _userDefaultSchema = GetUserDefaultSchema(_userDefaultSchema);
                }
                return _userDefaultSchema;
            }
        }

        internal override string GlobalDefaultSchema => @"dbo";

        /// <summary>
        /// Computed on first read and cached while it is non-empty. Any exception is swallowed: if
        /// it comes before the name is assigned, the value stays empty and the next read tries
        /// again; if it comes from GetUserGroups, the name is already kept.
        /// </summary>
        internal override string FullUserName
        {
            get
            {
                if (string.IsNullOrEmpty(_fullUserName))
                {
                    try
                    {
                        WindowsIdentity wId = WindowsIdentity.GetCurrent();

                        // With Windows authentication, or when the connection file has no user name,
                        // the Windows identity is used and its groups are loaded. Otherwise the
                        // user name from the connection file is used as is.
                        if (this._connectionFile.AuthenticationType == AuthenticationType.WindowsAuthentication || string.IsNullOrEmpty(_connectionFile.Username))
                        {
                            _fullUserName = wId.Name;
                            GetUserGroups(wId);
                        }
                        else
                        {
                            _fullUserName = _connectionFile.Username;
                        }
                    }
                    catch
                    { }
                }
                return _fullUserName;
            }
        }

        internal override string UserName
        {
            get
            {
                if (string.IsNullOrEmpty(_userName))
                {
                    try
                    {
                        _userName = Environment.GetEnvironmentVariable("NWUSERNAME", EnvironmentVariableTarget.User);

                        if (string.IsNullOrEmpty(_userName))
                        {
                            _userName = Environment.UserName;
                        }
                    }
                    catch
                    {
                        // Reading the property fills _fullUserName, which the next lines then read
                        // directly.
                        if (FullUserName.Contains(@"\"))
                        {
                            _userName = _fullUserName.Substring(_fullUserName.LastIndexOf(@"\") + 1);
                        }
                        else
                        {
                            _userName = _fullUserName;
                        }
                    }

                }
                return _userName;
            }
        }

        internal override bool CanBulkUpdate => !IsAzure; // Sql Azure does not currently support the GISquirrel Bulk Update mechanism

        /// <summary>
        /// Reports the live state of the connection rather than the cached _connectionState, and
        /// reports Closed when no connection exists.
        /// </summary>
        internal override System.Data.ConnectionState ConnectionState => this._dbConnection == null ? System.Data.ConnectionState.Closed : this._dbConnection.State;

        /// <summary>
        /// When nothing is cached, this calls DatabaseVersion() and then reads _isAzure.Value. If
        /// that call leaves _isAzure unset, reading Value throws InvalidOperationException, and
        /// CanBulkUpdate passes it on.
        /// </summary>
        private bool IsAzure
        {
            get
            {
                if (!_isAzure.HasValue)
                {
                    DatabaseVersion();
                }
                return _isAzure.Value;
            }

        }

        /// <summary>
        /// Builds the command on a new, unopened SqlConnection made from the given connection file
        /// rather than on the shared connection. The command therefore runs outside any current
        /// transaction, does not get MARS forced on, and leaves the caller owning the connection
        /// and the adapter. If construction throws, for example on a malformed connection string,
        /// it returns false and sets both outputs to null.
        /// </summary>
        internal override bool CreateDbCommand(ConnectionFile connFile, string commandText, out IDbCommand command, out IDbDataAdapter adapter)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(commandText);
                cmd.Connection = new SqlConnection(connFile.ConnectionString);

                adapter = new SqlDataAdapter(cmd);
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
        /// The parameter name comes from ParameterName, while SourceColumn keeps the raw column
        /// name so an adapter can map row values to it.
        /// </summary>
        internal override IDataParameter CreateParameter(string columnName, object columnValue, string udtTypeName = null)
        {
            SqlParameter dbParam = new SqlParameter();

            try
            {
                dbParam.ParameterName = ParameterName(columnName);
                dbParam.SourceColumn = columnName;

                // The UDT type name is set only when one is given; null or empty leaves the
                // parameter as an ordinary one.
                if (!string.IsNullOrEmpty(udtTypeName))
                {
                    dbParam.UdtTypeName = udtTypeName;
                }

                // Null and DBNull both become DBNull.Value, the value SqlClient sends as SQL NULL.
                // A plain null would leave the parameter with no value at all.
                if (columnValue != DBNull.Value && columnValue != null)
                {
                    dbParam.Value = columnValue;
                }
                else
                {
                    dbParam.Value = DBNull.Value;
                }
                return dbParam;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Creates a typed parameter with no value, to be filled later by the caller or through
        /// SourceColumn mapping.
        /// </summary>
        internal override IDataParameter CreateParameter(string columnName, DbType columnType, string udtTypeName = null)
        {
            SqlParameter dbParam = new SqlParameter(ParameterName(columnName), columnType)
            {
                SourceColumn = columnName
            };

            if (!string.IsNullOrEmpty(udtTypeName))
            {
                dbParam.UdtTypeName = udtTypeName;
            }
            return dbParam;
        }

        /// <summary>
        /// With sanitize on, it strips one bracket from each end and then replaces every regex
        /// match, so the result comes back unquoted: [my col] becomes my col if the space is not
        /// matched. With sanitize off, or with a null or empty name, the input is returned
        /// untouched, brackets included.
        /// </summary>
        internal override string FormatColumnName(string identifier, bool sanitize = true)
        {
            if (sanitize && !string.IsNullOrEmpty(identifier))
            {
                return _invalidObjectNameRegex.Replace(UnquoteIdentifier(identifier), Resources.DbObjectNameSanitizer);
            }
            else
            {
                return identifier;
            }
        }

        /// <summary>
        /// Splits the name into database, owner and table, sanitizes each part on its own so the
        /// dots between parts survive, and rejoins the non-empty parts. For example,
        /// [db].[dbo].[roads] gives db.dbo.roads when the regex matches nothing in those parts;
        /// brackets are not put back.
        /// </summary>
        internal override string FormatTableName(string identifier, bool sanitize = true)
        {
            if (!sanitize)
            {
                return identifier;
            }
            else if (!String.IsNullOrEmpty(identifier))
            {
                string dbName, ownerName, tableName;
                ParseTableName(identifier, out dbName, out ownerName, out tableName);
                StringBuilder sbTable = new StringBuilder();

                if (!String.IsNullOrEmpty(dbName))
                {
                    dbName = _invalidObjectNameRegex.Replace(UnquoteIdentifier(dbName), Resources.DbObjectNameSanitizer);
                    sbTable.Append(dbName);
                }

                if (!String.IsNullOrEmpty(ownerName))
                {
                    ownerName = _invalidObjectNameRegex.Replace(UnquoteIdentifier(ownerName), Resources.DbObjectNameSanitizer);
                    // A separator is added only when something comes before it, so an owner.table
                    // input gets no leading dot.
                    sbTable.Append(sbTable.Length > 0 ? SchemaSeparator : string.Empty).Append(ownerName);
                }

                if (!String.IsNullOrEmpty(tableName))
                {
                    tableName = _invalidObjectNameRegex.Replace(UnquoteIdentifier(tableName), Resources.DbObjectNameSanitizer);
                    sbTable.Append(sbTable.Length > 0 ? SchemaSeparator : string.Empty).Append(tableName);
                }

                return sbTable.ToString();
            }
            else
            {
                return identifier;
            }

        }

        /// <summary>
        /// Splits on every dot and ignores brackets: a.b.c gives database a, owner b and table c;
        /// a.b gives owner a and table b; a single part is the table. With four or more parts,
        /// nothing is assigned beyond the defaults, so the whole input stays in tableName and
        /// database and owner stay null. fullName must not be null, because Split is called on it.
        /// </summary>
        internal override void ParseTableName(string fullName, out string dbName, out string ownerName, out string tableName)
        {
            dbName = null;
            ownerName = null;
            tableName = fullName;

            string[] strSplit = fullName.Split(new string[] { SchemaSeparator }, StringSplitOptions.None);

            switch (strSplit.Length)
            {
                case 3:
                    dbName = strSplit[0];
                    ownerName = strSplit[1];
                    tableName = strSplit[2];
                    break;
                case 2:
                    ownerName = strSplit[0];
                    tableName = strSplit[1];
                    break;
                case 1:
                    tableName = strSplit[0];
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The schema is added only when one is given: (dbo, roads) gives [dbo].[roads], (null,
        /// roads) gives [roads], and with quote false the first becomes dbo.roads. QuoteIdentifier
        /// skips brackets already present, so parts that are already quoted are not bracketed
        /// twice.
        /// </summary>
        internal override string QualifyTableName(string schema, string table, bool quote = true)
        {
            return quote ? (string.IsNullOrEmpty(schema) ? string.Empty : QuoteIdentifier(schema) + SchemaSeparator) + (QuoteIdentifier(table))
                : (string.IsNullOrEmpty(schema) ? string.Empty : schema + SchemaSeparator) + table;
        }

        /// <summary>
        /// Traced for quote true: (dbo, t, c) gives [dbo].[t].[c]; (dbo, empty, c) gives
        /// [dbo]..[c], the SQL Server form that leaves the middle part out; (empty, t, c) gives
        /// [t].[c]; and (empty, empty, c) gives [c]. The unquoted branch follows the same shapes
        /// without brackets.
        /// </summary>
        internal override string QualifyColumnName(string schema, string table, string column, bool quote = true)
        {
            return quote ? (string.IsNullOrEmpty(schema) ? string.Empty : QuoteIdentifier(schema) + SchemaSeparator) +
                (string.IsNullOrEmpty(table) ? string.IsNullOrEmpty(schema) ? string.Empty : SchemaSeparator : QuoteIdentifier(table) + SchemaSeparator) +
                QuoteIdentifier(column)
                : (string.IsNullOrEmpty(schema) ? string.Empty : (schema + SchemaSeparator)) +
                (string.IsNullOrEmpty(table) ? string.IsNullOrEmpty(schema) ? string.Empty : SchemaSeparator : table + SchemaSeparator) +
                column;
        }

        /// <summary>
        /// Prefixes @ to the name as returned by SanitizeObjectName with false as its second
        /// argument. The query methods build the placeholder and the matching SqlParameter from
        /// separate calls, so the two names must agree.
        /// </summary>
        internal override string ParameterName(string name)
        {
            return _parameterPrefix + SanitizeObjectName(name, false);
        }

        /// <summary>
        /// Turns one row shaped like INFORMATION_SCHEMA.COLUMNS, as TableColumns returns, into an
        /// ArcObjects field. The name comes from COLUMN_NAME, the type from DATA_TYPE, the length
        /// for text types from CHARACTER_MAXIMUM_LENGTH and nullability from IS_NULLABLE. A default
        /// is set only when the COLUMN_DEFAULT text parses as the field's type. Any exception, such
        /// as a missing column in the row, returns null instead of propagating.
        /// </summary>
        internal override IField GetField(DataRow dr)
        {

            try
            {
                IFieldEdit tmpField = new FieldClass();

                tmpField.Name = dr["COLUMN_NAME"].ToString();

                string strDefault = GetColumnDefault(dr["COLUMN_DEFAULT"].ToString());

                double dbl;
                string columnTypeName = dr["DATA_TYPE"].ToString();
                switch (columnTypeName)
                {
                    case "uniqueidentifier":
                        tmpField.Type = esriFieldType.esriFieldTypeGUID;
                        //Do not set default values for these field types.
                        break;
                    // tinyint and bit are widened into a short field. A default that parses, such
                    // as 1, becomes the short 1; text that does not parse leaves no default.
                    case "smallint":
                    case "tinyint":
                    case "bit":
                        tmpField.Type = esriFieldType.esriFieldTypeSmallInteger;
                        short shrt;
                        if (!(string.IsNullOrEmpty(strDefault)) && short.TryParse(strDefault, out shrt))
                        {
                            tmpField.DefaultValue = shrt;
                        }
                        break;
                    case "int":
                        tmpField.Type = esriFieldType.esriFieldTypeInteger;
                        if (!(string.IsNullOrEmpty(strDefault)))
                        {
                            int intVal = 0;
                            if (int.TryParse(strDefault, out intVal))
                            {
                                tmpField.DefaultValue = intVal;
                            }
                        }
                        break;
                    case "char":
                    case "varchar":
                    case "text":
                    case "nchar":
                    case "nvarchar":
                    case "ntext":
                        tmpField.Type = esriFieldType.esriFieldTypeString;
                        if (dr["CHARACTER_MAXIMUM_LENGTH"] != DBNull.Value && dr["CHARACTER_MAXIMUM_LENGTH"] != null)
                        {
                            tmpField.Length = Convert.ToInt32(dr["CHARACTER_MAXIMUM_LENGTH"]);
                            // The catalog reports -1 for (max) types, which becomes int.MaxValue:
                            // nvarchar(max) gives 2147483647, while nvarchar(50) gives 50. A NULL
                            // length leaves the field's own length unchanged.
                            if (tmpField.Length == -1)
                            {
                                tmpField.Length = int.MaxValue;
                            }
                        }
                        if (!(string.IsNullOrEmpty(strDefault)))
                        {
                            tmpField.DefaultValue = strDefault;
                        }
                        break;
                    case "decimal":
                    case "numeric":
                    case "money":
                    case "smallmoney":
                    case "real":
                    case "float":
                        // All six types become Double whatever their precision and scale; the
                        // default text is accepted only when double.TryParse succeeds.
                        tmpField.Type = esriFieldType.esriFieldTypeDouble;
                        dbl = 0;
                        if (!(string.IsNullOrEmpty(strDefault)) && double.TryParse(strDefault, out dbl))
                        {
                            tmpField.DefaultValue = dbl;
                        }
                        break;
                    case "date":
                    case "time":
                    case "datetime":
                    case "smalldatetime":
                    case "datetimeoffset":
                    case "datetime2":
                        tmpField.Type = esriFieldType.esriFieldTypeDate;
                        if (!(string.IsNullOrEmpty(strDefault)))
                        {
                            DateTime datVal = default(DateTime);
                            if (DateTime.TryParse(strDefault, out datVal))
                            {
                                // A date default becomes an Esri date value. Text that
                                // DateTime.TryParse rejects, such as a call to getdate(), leaves
                                // no default.
                                tmpField.DefaultValue = ArcObjectsUtilitiesClass.DotNetDateTimeToEsriDateTimeDefault(datVal);
                            }
                        }
                        break;
                    case "xml":
                        tmpField.Type = esriFieldType.esriFieldTypeString;
                        //Do not set default values for these field types.
                        break;
                    case "bigint":
                        // bigint becomes a Double field with a precision of 19 and a scale of 0,
                        // while its default is kept as a long.
                        tmpField.Type = esriFieldType.esriFieldTypeDouble;
                        // A precision of 19 covers the full bigint range, whose largest value,
                        // 9223372036854775807, has 19 digits.
                        tmpField.Precision = 19;
                        tmpField.Scale = 0;
                        if (!(string.IsNullOrEmpty(strDefault)))
                        {
                            long lng = 0;
                            if (long.TryParse(strDefault, out lng))
                            {
                                tmpField.DefaultValue = lng;
                            }
                        }
                        break;
                    case "geometry": //SQL Server Spatial Column Type
                        tmpField = null; //Means the field will not included in the field list
                        break;
                    default:
                        tmpField = null; //Means the field will not included in the field list
                        break;
                }

                // IS_NULLABLE is compared as an object with the string YES, so the field is
                // nullable only when the cell holds exactly that text; NO, NULL or lowercase yes
                // all give not nullable.
                if (!(tmpField == null))
                {
                    tmpField.IsNullable = dr["IS_NULLABLE"].Equals("YES");
                }

                return tmpField;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Maps an Esri field type to SQL Server column type text. Blob, raster and any unlisted
        /// type give an empty string; Single and Double both become float; OID becomes plain int,
        /// not the identity type. For strings, the size is taken from fieldLength and checked
        /// against TextFieldType.
        /// </summary>
        internal override string ConvertEsriToDbFieldType(esriFieldType fieldType, int fieldLength = 0)
        {
            try
            {
                switch (fieldType)
                {
                    case esriFieldType.esriFieldTypeBlob:
                    case esriFieldType.esriFieldTypeRaster:
                        return string.Empty;
                    case esriFieldType.esriFieldTypeGUID:
                    case esriFieldType.esriFieldTypeGlobalID:
                        return @"uniqueidentifier";
                    case esriFieldType.esriFieldTypeDate:
                        return "datetime";
                    case esriFieldType.esriFieldTypeDouble:
                        return "float";
                    case esriFieldType.esriFieldTypeSingle:
                        return "float";
                    case esriFieldType.esriFieldTypeGeometry:
                        return GeometryFieldType;
                    case esriFieldType.esriFieldTypeInteger:
                        return @"int";
                    case esriFieldType.esriFieldTypeSmallInteger:
                        return @"smallint";
                    case esriFieldType.esriFieldTypeOID:
                        return @"int";
                    case esriFieldType.esriFieldTypeString:
                        {
                            // A fieldLength of zero or less returns TextFieldType unchanged.
                            // Otherwise the type name is the text before the character that
                            // precedes the length group, trimmed and upper-cased.
                            if (fieldLength > 0)
                            {
                                Match match = _textFieldTypeSplitRegex.Match(TextFieldType);
                                if (match.Groups["length"].Success)
                                {
                                    string txtType = TextFieldType.Substring(0, match.Groups["length"].Index - 1).Trim().ToUpper();
                                    string txtLength = match.Groups["length"].Value;
                                    // With MAX, NVARCHAR lengths up to 4000 and VARCHAR lengths up
                                    // to 8000 get an explicit size, so 255 gives NVARCHAR (255)
                                    // for nvarchar(max), while 5000 gives TextFieldType itself.
                                    // With a numeric length such as 4000, 255 gives NVARCHAR (255)
                                    // and 5000 gives NTEXT.
                                    if (txtLength.ToUpper() == "MAX")
                                    {
                                        if ((txtType == "NVARCHAR" && fieldLength > 4000) || (txtType == "VARCHAR" && fieldLength > 8000))
                                        {
                                            return (fieldLength < Math.Pow(2, 31) ? TextFieldType : "NTEXT");
                                        }
                                        else
                                        {
                                            return string.Format(@"{0} ({1})", txtType, fieldLength);
                                        }
                                    }
                                    else
                                    {
                                        // A length that is not a number throws FormatException
                                        // here, and the method passes it on.
                                        Convert.ToInt32(txtLength);
                                        return fieldLength <= Convert.ToInt32(txtLength) ? string.Format(@"{0} ({1})", txtType, fieldLength) : "NTEXT";
                                    }
                                }
                            }
                            else
                            {
                                return TextFieldType;
                            }
                            // Reached only when TextFieldType has no length group, and the method
                            // then returns an empty string.
                            break;
                        }
                    case esriFieldType.esriFieldTypeXML:
                        return XMLDataType;
                }

                return string.Empty;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Passes the feature class's source schema and name on for exact matching in the catalog,
        /// so a bracketed value finds no rows.
        /// </summary>
        internal override DataView TableColumns(DbFeatureClass dbFClass)
        {
            return TableColumns(dbFClass.DataSourceSchema, dbFClass.DataSource);
        }

        /// <summary>
        /// Gets the column schema for an arbitrary query or table
        /// </summary>
        /// <param name="tableSchema">The table schema.</param>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="cmd">An optional command to reuse.</param>
        /// <returns></returns>
        private DataView TableColumns(string tableSchema, string tableName, SqlCommand cmd = null)
        {
            // Returns an empty view when there is no connection. A command supplied by the caller
            // is reused with its parameters cleared and is not disposed; one created here is
            // disposed in finally.
            DataTable dt = new DataTable();

            if (this._dbConnection != null)
            {
                bool localCommand = cmd == null;
                // The state on entry is captured before any open, so finally can tell whether this
                // method was the one that opened the connection.
                ConnectionState connState = this._dbConnection.State;
                try
                {
                    if ((this._dbConnection.State & System.Data.ConnectionState.Open) != System.Data.ConnectionState.Open)
                    {
                        this._dbConnection.Open();
                    }

                    if (cmd == null)
                    {
                        cmd = this._dbConnection.CreateCommand();
                    }
                    else
                    {
                        cmd.Parameters.Clear();
                    }

                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }

                    cmd.CommandTimeout = Settings.Default.CommandTimeout;

                    string schemaParam = ParameterName("tableSchema");
                    string nameParam = ParameterName("tableName");
                    // SQL Server 2000 is answered from the system tables, with aliases that match
                    // the INFORMATION_SCHEMA column names so GetField reads both the same way. The
                    // char length there is the stored byte length, divided by 2 for nchar and
                    // nvarchar.
                    if (this._databaseVersion == MssqlVersion.Sql2000)
                    {
                        cmd.CommandText = "SELECT u.[name] AS [TABLE_SCHEMA],"
                            + "o.[name] AS [TABLE_NAME],"
                            + "c.[name] AS [COLUMN_NAME],"
                            + "c.[colorder] AS [ORDINAL_POSITION],"
                            + "m.[text] AS [COLUMN_DEFAULT],"
                            + "CASE WHEN c.[isnullable] = 0 THEN 'NO' ELSE 'YES' END AS [IS_NULLABLE],"
                            + "t.[name] AS [DATA_TYPE],"
                            + "CASE WHEN t.[name] LIKE 'n%char%' THEN c.[length] / 2 WHEN t.[name] LIKE '%char%' THEN c.[length] ELSE NULL END AS [CHARACTER_MAXIMUM_LENGTH],"
                            + "CASE WHEN t.[name] LIKE '%char%' THEN c.[length] ELSE NULL END AS [CHARACTER_OCTET_LENGTH],"
                            + "c.[prec] AS [NUMERIC_PRECISION] "
                            + "FROM [dbo].[syscolumns] c "
                            + "INNER JOIN [dbo].[sysobjects] o "
                            + "ON c.[id] = o.[id] "
                            + "INNER JOIN [dbo].[sysusers] u "
                            + "ON o.[uid] = u.[uid] "
                            + "INNER JOIN [dbo].[systypes] t "
                            + "ON c.[xtype] = t.[xtype] AND c.[xusertype] = t.[xusertype] "
                            + "LEFT JOIN [syscomments] m "
                            + "ON c.[cdefault] = m.[id] "
                            + "WHERE u.[name] = " + schemaParam + " AND o.[name] = " + nameParam
                            + " ORDER BY c.[colorder]";
                    }
                    else
                    {
                        // Used for every other value of _databaseVersion, including
                        // UnknownVersion. The field is read directly, so a version not yet
                        // determined gets this query.
                        cmd.CommandText = "SELECT [TABLE_SCHEMA],[TABLE_NAME],[COLUMN_NAME],[ORDINAL_POSITION],"
                            + "[COLUMN_DEFAULT],[IS_NULLABLE],[DATA_TYPE],[CHARACTER_MAXIMUM_LENGTH],"
                            + "[CHARACTER_OCTET_LENGTH],[NUMERIC_PRECISION] FROM [INFORMATION_SCHEMA].[COLUMNS]"
                            + " WHERE [TABLE_SCHEMA] = " + schemaParam + " AND [TABLE_NAME] = " + nameParam
                            + " ORDER BY [ORDINAL_POSITION]";
                    }

                    cmd.Parameters.Add(new SqlParameter(schemaParam, tableSchema));
                    cmd.Parameters.Add(new SqlParameter(nameParam, tableName));

                    using (SqlDataAdapter dpt = new SqlDataAdapter(cmd))
                    {
                        // Adds one row per column in ordinal order. An unknown schema or table
                        // gives zero rows and no error.
                        dpt.Fill(dt);
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if (localCommand && cmd != null)
                    {
                        cmd.Dispose();
                    }

                    // Closes only when the connection was Closed on entry, so a connection the
                    // caller had already opened is left open.
                    if (connState == ConnectionState.Closed && _dbConnection != null && _dbConnection.State != ConnectionState.Closed)
                    {
                        _dbConnection.Close();
                    }
                }
            }

            return dt.DefaultView;
        }

        /// <summary>
        /// For tables, it reads the row count SQL Server keeps in sysindexes, which avoids a scan
        /// but may differ from an exact count; for other sources it runs COUNT(*). It returns -1
        /// when the connection is not open or when any exception occurs, because all of them are
        /// swallowed.
        /// </summary>
        internal override int FeatureCount(DbFeatureClass dbFClass)
        {
            try
            {
                if ((this._dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (SqlCommand sqlCmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            sqlCmd.Transaction = _dbTransaction;
                        }

                        sqlCmd.CommandTimeout = Settings.Default.CommandTimeout;
                        if (dbFClass.DataSourceType == DbFeatureClass.DataSourceTypeEnum.Table)
                        {
                            sqlCmd.CommandText = string.Format("SELECT [rows] FROM [sysindexes] WHERE [id] = OBJECT_ID({0})", ParameterName("tableName"));
                            // OBJECT_ID takes the name as text, so schema and table are unquoted
                            // and joined without brackets: ([dbo], [roads]) gives dbo.roads, and
                            // with no schema only roads is passed.
                            sqlCmd.Parameters.Add(new SqlParameter(ParameterName("tableName"), QualifyTableName(UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource), false)));
                        }
                        else
                        {
                            sqlCmd.CommandText = string.Format("SELECT COUNT(*) FROM {0}", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource));
                        }

                        // ExecuteScalar gives null when no row matches, for example when OBJECT_ID
                        // finds nothing, and Convert.ToInt32(null) is 0. A missing table therefore
                        // counts 0, not -1. With several sysindexes rows, the first one returned
                        // is used.
                        return Convert.ToInt32(sqlCmd.ExecuteScalar());
                    }
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Adds a bracket only at an end that lacks one: roads gives [roads], [roads] stays the
        /// same and [roads gives [roads]. Null or empty input is returned as it is.
        /// </summary>
        internal override string QuoteIdentifier(string identifier)
        {
            if (!string.IsNullOrEmpty(identifier))
            {
                if (!identifier.StartsWith(QuotePrefix))
                {
                    identifier = QuotePrefix + identifier;
                }
                if (!identifier.EndsWith(QuoteSuffix))
                {
                    identifier = identifier + QuoteSuffix;
                }
            }
            return identifier;
        }

        /// <summary>
        /// Strips at most one bracket from each end: [roads] gives roads and [[x]] gives [x]. Null
        /// or empty input comes back as it is.
        /// </summary>
        internal override string UnquoteIdentifier(string identifier)
        {
            if (!string.IsNullOrEmpty(identifier))
            {
                if (identifier.StartsWith(QuotePrefix))
                {
                    identifier = identifier.Remove(0, QuotePrefix.Length);
                }
                if (identifier.EndsWith(QuoteSuffix))
                {
                    identifier = identifier.Remove(identifier.Length - QuoteSuffix.Length, QuoteSuffix.Length);
                }
            }
            return identifier;
        }

        /// <summary>
        /// Answers whether a table, a view or either exists in a schema by counting catalog rows,
        /// and returns false when the connection is not open. SQL Server 2000 is sent to
        /// ObjectExistsTransactionSql2000; other versions query INFORMATION_SCHEMA inside the
        /// current transaction, so objects that transaction created are visible.
        /// </summary>
        internal override bool ObjectExistsTransaction(ObjectTypes objType, string objectSchema, string objectName)
        {
            try
            {
                if ((this._dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                {
                    return false;
                }

                if (this._databaseVersion == MssqlVersion.Sql2000)
                {
                    return ObjectExistsTransactionSql2000(objType, objectSchema, objectName);
                }
                else
                {
                    using (SqlCommand sqlCommand = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            sqlCommand.Transaction = _dbTransaction;
                        }

                        sqlCommand.CommandTimeout = Settings.Default.CommandTimeout;

                        // An empty schema falls back to the cached field, not to
                        // UserDefaultSchema, so no reload is tried here and the value depends on
                        // OpenConnection having filled it.
                        if (string.IsNullOrEmpty(objectSchema))
                        {
                            objectSchema = _userDefaultSchema;
                        }

                        string schemaParam = ParameterName("objectSchema");
                        string nameParam = ParameterName("objectName");

                        // An objType outside these three cases leaves CommandText empty, and
                        // ExecuteScalar then throws InvalidOperationException.
                        switch (objType)
                        {
                            case ObjectTypes.Table:
                                // The TABLE_TYPE filter keeps views out, because
                                // INFORMATION_SCHEMA.TABLES lists views as well.
                                sqlCommand.CommandText = "SELECT COUNT(*) AS N FROM [INFORMATION_SCHEMA].[TABLES]"
                                + " WHERE [TABLE_TYPE] = 'BASE TABLE' AND [TABLE_SCHEMA] = " + schemaParam + " AND [TABLE_NAME] = " + nameParam;
                                break;
                            case ObjectTypes.View:
                                sqlCommand.CommandText = "SELECT COUNT(*) AS N FROM [INFORMATION_SCHEMA].[VIEWS]"
                                + " WHERE [TABLE_SCHEMA] = " + schemaParam + " AND [TABLE_NAME] = " + nameParam;
                                break;
                            // TABLES lists views too, and UNION drops repeated names, so a view
                            // found through both parts counts once; only a count above zero
                            // matters.
                            case ObjectTypes.Both:
                                sqlCommand.CommandText = "SELECT COUNT(*) AS N FROM ( SELECT [TABLE_NAME]"
                                + " FROM [INFORMATION_SCHEMA].[TABLES] WHERE [TABLE_SCHEMA] = " + schemaParam + " AND [TABLE_NAME] = " + nameParam
                                + " UNION SELECT [TABLE_NAME] FROM [INFORMATION_SCHEMA].[VIEWS]"
                                + " WHERE [TABLE_SCHEMA] = " + schemaParam + " AND [TABLE_NAME] = " + nameParam
                                + ") td";
                                break;
                        }

                        sqlCommand.Parameters.Add(new SqlParameter(schemaParam, objectSchema));
                        sqlCommand.Parameters.Add(new SqlParameter(nameParam, objectName));

                        return Convert.ToInt32(sqlCommand.ExecuteScalar()) > 0;
                    }
                }
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// Gives the same answer from sysobjects joined to sysusers, with type U for user tables
        /// and V for views. Unlike the caller, it does not check the connection state itself, and
        /// an empty schema falls back to the cached default schema.
        /// </summary>
        internal bool ObjectExistsTransactionSql2000(ObjectTypes objType, string objectSchema, string objectName)
        {
            try
            {
                using (SqlCommand sqlCommand = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        sqlCommand.Transaction = _dbTransaction;
                    }

                    sqlCommand.CommandTimeout = Settings.Default.CommandTimeout;

                    if (string.IsNullOrEmpty(objectSchema))
                    {
                        objectSchema = _userDefaultSchema;
                    }

                    string schemaParam = ParameterName("objectSchema");
                    string nameParam = ParameterName("objectName");

                    switch (objType)
                    {
                        case ObjectTypes.Table:
                            sqlCommand.CommandText = "SELECT COUNT(*) AS N"
                                                   + " FROM [dbo].[sysobjects] o"
                                                   + " INNER JOIN [dbo].[sysusers] u"
                                                   + " ON o.[uid] = u.[uid]"
                                                   + " WHERE o.[type] = 'U' AND u.[name] = " + schemaParam + " AND o.[name] = " + nameParam;
                            break;
                        case ObjectTypes.View:
                            sqlCommand.CommandText = "SELECT COUNT(*) AS N"
                                                   + " FROM [dbo].[sysobjects] o"
                                                   + " INNER JOIN [dbo].[sysusers] u"
                                                   + " ON o.[uid] = u.[uid]"
                                                   + " WHERE o.[type] = 'V' AND u.[name] = " + schemaParam + " AND o.[name] = " + nameParam;
                            break;
                        case ObjectTypes.Both:
                            sqlCommand.CommandText = "SELECT COUNT(*) AS N"
                                                   + " FROM [dbo].[sysobjects] o"
                                                   + " INNER JOIN [dbo].[sysusers] u"
                                                   + " ON o.[uid] = u.[uid]"
                                                   + " WHERE o.[type] IN ('U', 'V') AND u.[name] = " + schemaParam + " AND o.[name] = " + nameParam;
                            break;
                    }

                    // Null values are turned into empty strings so each parameter carries a value;
                    // an empty schema or name then simply matches no object.
                    sqlCommand.Parameters.Add(new SqlParameter(schemaParam, objectSchema ?? string.Empty));
                    sqlCommand.Parameters.Add(new SqlParameter(nameParam, objectName ?? string.Empty));

                    return Convert.ToInt32(sqlCommand.ExecuteScalar()) > 0;
                }
            }
            catch
            {
                throw;
            }

        }
    }
}

/*
 * Reads feature rows from a SQL Server source and creates or maintains three support tables: the
 * feature class metadata table, the OGC geometry_columns table and the domains table. Every method
 * works on the shared _dbConnection and _dbTransaction: a writing method starts its own
 * serializable transaction only when none is pending, and then commits or rolls it back and resets
 * the field to null. A nested call joins the caller's transaction instead, so CreateMetadataTable,
 * CreateMetadataTableOgc and SynchronizeFeatureClassesOgc run as one unit when chained. ReadData
 * builds its SELECT from the fragments that BuildSelectList returns, and retries without the
 * spatial filter or index hint on a small set of SQL errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Squirrel = Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    internal abstract partial class DbMssql : DbBaseClass
    {
        #region Internal Methods

        /// <summary>
        /// Reads data from the specified data source
        /// </summary>
        /// <param name="dbFClass">
        /// The <see cref="DbFeatureClass"/> that specifies the data source
        /// </param>
        /// <param name="dbSelectFields">
        /// A list of SQL fragments that specify the fields to read
        /// </param>
        /// <param name="envelope">
        /// Specifies the geographic extent of the area for which features are to be returned
        /// </param>
        /// <param name="oids">
        /// Specifies the objects in the underlying source of a feature class
        /// </param>
        /// <param name="whereClause">
        /// A SQL WHERE clause dbms dialect based string for data filtering in the underlying data source
        /// </param>
        /// <returns>
        /// An <see cref="IDataReader"/> that provides forward-only, read-only access to the specified data source
        /// </returns>
        internal override IDataReader ReadData(DbFeatureClass dbFClass, List<string> dbSelectFields,
                                               IEnvelope envelope, IFIDSet oids, string whereClause)
        {
            // Returns null instead of throwing when there is no open connection, so callers must
            // handle a null reader. The flag test lets any state that includes the Open bit pass.
            if (_dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
            {
                return null;
            }

            // A null or empty clause skips both rewrites. Otherwise the equality pattern is
            // applied before the pattern for other operators, each on the output of the one
            // before.
            if (!String.IsNullOrEmpty(whereClause))
            {
                whereClause = DateQryReplaceRegexEqual.Replace(whereClause, DateQryReplaceStringEqual);
                whereClause = DateQryReplaceRegexOtherOps.Replace(whereClause, DateQryReplaceStringOtherOps);
            }

            // basicSelect starts empty so the catch block can always read it. It gets its real
            // text just before the bounding filter is appended.
            SqlSelectStatement selectStatement = new SqlSelectStatement();
            string basicSelect = String.Empty;
            using (SqlCommand dbCommand = _dbConnection.CreateCommand())
            {
                // With a pending local transaction, SqlClient refuses to run a command whose
                // Transaction property is unset, so the command joins it. Reads then also see rows
                // this session has changed but not yet committed.
                if (_dbTransaction != null)
                {
                    dbCommand.Transaction = _dbTransaction;
                }
                dbCommand.CommandTimeout = Squirrel.Settings.Default.CommandTimeout;

                try
                {
                    selectStatement.AppendSelectString("SELECT ");
                    // For example, an EvaluationLimitRecords of 100 makes the statement begin
                    // "SELECT TOP 100 " followed by the field list.
                    if (Licence.Instance.Seats == 0) //evaluation mode
                    {
                        selectStatement.AppendSelectString(String.Format("TOP {0} ",
                            Licence.Instance.EvaluationLimitRecords));
                    }
                    // The fragments come from BuildSelectList and are joined with a comma and a
                    // space, in list order, which sets the column order of the returned reader.
                    selectStatement.AppendSelectString(String.Join(", ", dbSelectFields.ToArray()));
                    selectStatement.AppendSelectString(" FROM ");
                    selectStatement.AppendSelectString(QualifyTableName(dbFClass.DataSourceSchema,
                                                                        dbFClass.DataSource, true));
                    // The index hint is considered only for a MssqlSpatial table queried with an
                    // envelope. Views, other database types and calls with a null envelope get a
                    // plain NOLOCK hint.
                    if (dbFClass.ConnectionFile.DatabaseType == Seldanix.GISquirrel.DatabaseType.MssqlSpatial &&
                        dbFClass.DataSourceType == DbFeatureClass.DataSourceTypeEnum.Table && envelope != null)
                    {
                        // NOLOCK reads without taking shared locks, so rows from other sessions'
                        // uncommitted transactions can appear in the result.
                        selectStatement.AppendSelectString(" WITH (NOLOCK");
                        // Both branches close the WITH list. With an index name the hint text is "
                        // WITH (NOLOCK,INDEX(<quoted name>))", and without one it is " WITH
                        // (NOLOCK)".
                        if (!String.IsNullOrEmpty(dbFClass.SpatialIndexName))
                        {
                            selectStatement.AppendSelectString(String.Format(",INDEX({0}))",
                                                                             QuoteIdentifier(dbFClass.
                                                                                 SpatialIndexName)));
                        }
                        else
                        {
                            selectStatement.AppendSelectString(")");
                        }
                    }
                    else
                    {
                        selectStatement.AppendSelectString(" WITH (NOLOCK)");
                    }
                    if (!String.IsNullOrEmpty(whereClause))
                    {
                        // Quotes the id column name wherever it stands as a separate word, bounded
                        // by the start or end of the clause or by whitespace, ignoring case. For
                        // example, "objectid > 5" becomes "<quoted IdColumn> > 5". "objectid=5" is
                        // left unchanged because '=' is not whitespace.
                        selectStatement.AppendWhereClause(Regex.Replace(whereClause, "(?<pref>(\\A|\\s))" + dbFClass.IdColumn + "(?<suf>(\\Z|\\s))", "${pref}" + QuoteIdentifier(dbFClass.IdColumn) + "${suf}", RegexOptions.IgnoreCase));
                    }
                    // A null oids adds no OID filter. Otherwise the filter is added after the
                    // caller's WHERE clause.
                    if (oids != null)
                    {
                        selectStatement.AppendOidWhereClause(dbFClass, oids);
                    }

                    // basicSelect is captured before the bounding filter is added, so the
                    // last-resort retry below keeps the caller's WHERE and OID filters but drops
                    // the spatial filter; it drops the index hint as well.
                    basicSelect = selectStatement.ToString();
                    // The statement with the bounding filter is the one tried first. The filter
                    // comes from GetBoundingQuery for the given envelope and feature class.
                    selectStatement.AppendWhereClause(GetBoundingQuery(envelope, dbFClass));
                    dbCommand.CommandText = selectStatement.ToString();
                    // The reader goes back to the caller, who must close it. The using block
                    // disposes only the command object.
                    return dbCommand.ExecuteReader();
                }
                catch (SqlException x)
                {
                    // Any failure of this retry is caught and dropped, so control falls through to
                    // the checks below with the first error x.
                    if (x.Number == 308 || x.Number == 8635) //index doesn't exist or incorrect index name -> probably spatial index filter -> ignore it
                    {
                        try
                        {
                            // Removes only the exact text ",INDEX(<quoted name>)". The closing
                            // bracket of the WITH list stays, so " WITH (NOLOCK,INDEX(<q>))"
                            // becomes " WITH (NOLOCK)" and the bounding filter is kept.
                            dbCommand.CommandText = dbCommand.CommandText.Replace(
                                String.Format(",INDEX({0})", QuoteIdentifier(dbFClass.SpatialIndexName)), String.Empty);
                            return dbCommand.ExecuteReader();
                        }
                        catch
                        {
                        }
                    }

                    // Only an error that the bounding query or the index hint can give (a type
                    // clash, a missing bound column, an error in a spatial method, an unusable
                    // index hint) is retried without them, including after a failed index-hint
                    // retry; the reader can then return features outside the requested envelope.
                    // Any other error, such as a timeout, is passed on.
                    if (x.Number != 206 && x.Number != 207 && x.Number != 308 && x.Number != 6522 && x.Number != 8635)
                    {
                        // A bare throw rethrows the original SqlException with its stack trace
                        // intact.
                        throw;
                    }
                    // basicSelect has neither the bounding filter nor, after the Replace, the
                    // index hint. It keeps the NOLOCK hint and the caller's WHERE and OID filters.
                    try
                    {
                        //maybe the spatial filtering wasn't the problem, try without it
                        dbCommand.CommandText = basicSelect.Replace(
                            String.Format(",INDEX({0})", QuoteIdentifier(dbFClass.SpatialIndexName)), String.Empty);
                        return dbCommand.ExecuteReader();
                    }
                    catch
                    {
                        // The error from this last attempt reaches the caller, not the error that
                        // started the retries.
                        throw;
                    }
                }
                catch
                {
                    // Exceptions that are not SqlException pass through unchanged.
                    throw;
                }
            }
        }

        #endregion Internal Methods

        /// <summary>
        /// Builds the list of columns that are to be read, honoring the default ESRI Shape __geometry convention and the schema version of the shape length and area fields
        /// </summary>
        /// <param name="fieldMap">
        /// An array of ints that indicates which fields from the source feature class are to copied to their counterparts in the target, destination feature class.
        /// </param>
        /// <param name="fields">
        /// A collection of <see cref="IField"/>s, the fields of the source feature class
        /// </param>
        /// <param name="dbFClass">
        /// The <see cref="DbFeatureClass"/> being read, bound to the underlying data source
        ///  </param>
        /// <param name="idColumnOrdinal">
        /// The ordinal of the field in the source feature class that serves as the serial number column in the underlying data source
        /// </param>
        /// <param name="geomColumnOrdinal">
        /// The ordinal of the field in the source feature class that holds the geometries in the underlying data source
        ///  </param>
        /// <param name="esriShapeLengthField">
        /// Either "Shape_Length" or "SHAPE_STLength__", depending on the schema version
        ///  </param>
        /// <param name="esriShapeAreaField">
        /// Either "Shape_Area" or "SHAPE_STArea__", depending on the schema version
        ///  </param>
        /// <returns>
        /// A <see cref="List{T}"/> of <see cref="string"/> dbms-specific SQL fragments that contain the list of columns to read from the source to fill the target feature class
        /// </returns>
        internal override List<string> BuildSelectList(Array fieldMap, IFields fields, DbFeatureClass dbFClass, int idColumnOrdinal,
                                                       int geomColumnOrdinal, string esriShapeLengthField, string esriShapeAreaField)
        {
            // Walks the first dimension of fieldMap and reads the field with the same index from
            // fields. The two must therefore be aligned, and fields must have at least as many
            // entries as fieldMap has.
            List<string> retVal = new List<string>();
            for (int i = 0; i < Convert.ToInt32(fieldMap.GetLongLength(0)); i++)
            {
                IField field = fields.get_Field(i);
                // An entry of -1 marks a field that is left out. A map of exactly two entries
                // includes every field anyway. For example, the map {0, -1, 2} selects fields 0
                // and 2, while {0, -1} selects both.
                if (fieldMap.Length == 2 || !fieldMap.GetValue(i).Equals(-1)) //not a deleted field
                {
                    // The id ordinal is tested before the geometry ordinal, so if both point at
                    // the same field, only the id column is selected.
                    if (i == idColumnOrdinal)
                    {
                        // The id column is selected by the data source's IdColumn name, not by the
                        // field's alias.
                        retVal.Add(QuoteIdentifier(dbFClass.IdColumn));
                        continue;
                    }
                    if (i == geomColumnOrdinal)
                    {
                        // The geometry column is aliased to its own name, so the reader column
                        // keeps the name GeometryColumn even when the select expression is
                        // changed.
                        retVal.Add(QuoteIdentifier(dbFClass.GeometryColumn) + " AS " + QuoteIdentifier(dbFClass.GeometryColumn));
                        continue;
                    }
                    // Every other field is selected by its AliasName, which therefore has to be
                    // the name of a real column in the source.
                    retVal.Add(QuoteIdentifier(field.AliasName));
                }
            }
            return retVal;
        }

        /// <summary>
        /// Deletes the table specified from the database
        /// </summary>
        /// <param name="schemaName">
        /// The database schema in which the metadata table is located
        /// </param>
        /// <param name="tableName">
        /// The name of the metadata table
        /// </param>
        /// <param name="cleanMetadata">
        /// Set to <see langword="true"/> to remove the table's feature class information from the feature class metadata table
        /// </param>
        internal override void DeleteTable(string schemaName, string tableName, bool cleanMetadata)
        {
            // Without an open connection the call returns without dropping anything or reporting
            // it.
            if (_dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
            {
                return;
            }

            try
            {
                // isMainTransaction records whether this call owns the transaction. Only the owner
                // commits or rolls back; inside a caller's transaction, an error is left for the
                // caller to roll back.
                bool isMainTransaction = false;
                if (_dbTransaction == null)
                {
                    // The transaction name passed to BeginTransaction is only a label; the
                    // isolation level is Serializable.
                    _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable, "DropTable");
                    isMainTransaction = true;
                }

                using (SqlCommand dbCommand = _dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = _dbTransaction;
                    dbCommand.CommandTimeout = Squirrel.Settings.Default.CommandTimeout;

                    try
                    {
                        // The drop runs first and the metadata delete second, in the same
                        // transaction. When this call owns the transaction, a failed delete rolls
                        // back the drop too.
                        dbCommand.CommandText = string.Format("DROP TABLE {0}",
                                                              QualifyTableName(schemaName, tableName, true));
                        dbCommand.ExecuteNonQuery();
                        if (cleanMetadata)
                        {
                            // Deletes by schema and table name together, so a table with the same
                            // name in another schema keeps its metadata row.
                            dbCommand.CommandText = string.Format("DELETE FROM {0} WHERE {1} = {2} AND {3} = {4}",
                                                                  QualifyTableName(FeatureClassTableSchema,
                                                                                   FeatureClassTableName, true),
                                                                  QuoteIdentifier(_featureClassDataSourceSchemaColumn),
                                                                  ParameterName("schemaName"),
                                                                  QuoteIdentifier(_featureClassDataSourceColumn),
                                                                  ParameterName("tableName"));
                            // The metadata values are compared against the names after
                            // UnquoteIdentifier, so a quoted schemaName or tableName argument
                            // still matches the stored row.
                            dbCommand.Parameters.AddWithValue(ParameterName("schemaName"), UnquoteIdentifier(schemaName));
                            dbCommand.Parameters.AddWithValue(ParameterName("tableName"), UnquoteIdentifier(tableName));
                            dbCommand.ExecuteNonQuery();
                        }
                        if (isMainTransaction)
                        {
                            _dbTransaction.Commit();
                            // Resetting the field lets the next writing call start its own
                            // transaction instead of joining a finished one.
                            _dbTransaction = null;
                        }
                    }
                    catch
                    {
                        if (isMainTransaction)
                        {
                            _dbTransaction.Rollback();
                            _dbTransaction = null;
                        }
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Enable or disable auto incrementing of the the key column of the table specified
        /// </summary>
        /// <param name="dbFClass">
        /// The feature class, derived from the <see cref="DbFeatureClass"/> type, whose underlying table is to be checked
        /// </param>
        /// <param name="value">
        /// Set to <see langword="true"/> to enable auto incrementing of the key column
        /// </param>        
        internal override void AutoIncrementPk(DbFeatureClass dbFClass, bool value)
        {
            try
            {
                // Acts only when the connection is open; otherwise the call changes nothing. The
                // table name is fully qualified before it goes to SetIdentityInsert.
                if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    SetIdentityInsert(QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), value);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Determines if the metadata table exists
        /// </summary>
        /// <returns><see langword="true"/> if the metadata table exists, <see langword="false"/> otherwise</returns>
        internal override bool HasMetadataTable()
        {
            // Looks the metadata table up by FeatureClassTableSchema and FeatureClassTableName
            // with ObjectTypes.Both, inside any pending transaction.
            return ObjectExistsTransaction(ObjectTypes.Both, FeatureClassTableSchema, FeatureClassTableName);
        }

        /// <summary>
        /// Creates the feature class metadata table and the OGC metadata table
        /// </summary>
        internal override void CreateMetadataTable()
        {
            // Without an open connection the call returns without creating anything.
            if (_dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
            {
                return;
            }

            try
            {
                // Same ownership rule as DeleteTable: only the call that began the transaction
                // commits or rolls it back.
                bool isMainTransaction = false;
                if (_dbTransaction == null)
                {
                    _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable,
                                                                    "CreateMetadataTable");
                    isMainTransaction = true;
                }

                using (SqlCommand dbCommand = _dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = _dbTransaction;
                    dbCommand.CommandTimeout = Squirrel.Settings.Default.CommandTimeout;

                    try
                    {
                        // Only the first piece that _textFieldTypeSplitRegex gives for
                        // TextFieldType is kept, quoted. Each text column then adds its own length
                        // in the statement below.
                        string textFieldType = QuoteIdentifier(_textFieldTypeSplitRegex.Split(TextFieldType).First());
                        // Placeholder {2} is the shared text type. The name column gets length 128
                        // and is the primary key. The editing group, schema, data source, id
                        // column and geometry column get 128, data source type gets 10 and
                        // geometry type gets 50. Only the editing group and the XMLDataType
                        // metadata column allow NULL, and the spatial reference column is a
                        // non-null int.
                        dbCommand.CommandText = string.Format("CREATE TABLE {0} " + "({1} {2}({3}) PRIMARY KEY NOT NULL," +
                                                              "{4} {2}({5}) NULL," + "{6} {2}({7}) NOT NULL," +
                                                              "{8} {2}({9}) NOT NULL," + "{10} {2}({11}) NOT NULL," +
                                                              "{12} {2}({13}) NOT NULL," + "{14} {2}({15}) NOT NULL," +
                                                              "{16} {2}({17}) NOT NULL," + "{18} {19} NULL," +
                                                              "{20} int NOT NULL)",
                                                              QualifyTableName(FeatureClassTableSchema,
                                                                               FeatureClassTableName, true),
                                                              QuoteIdentifier(_featureClassNameColumn),
                                                              textFieldType, 128,
                                                              QuoteIdentifier(_featureClassEditingGroupColumn),
                                                              128, QuoteIdentifier(
                                                                  _featureClassDataSourceSchemaColumn), 128,
                                                              QuoteIdentifier(_featureClassDataSourceColumn), 128,
                                                              QuoteIdentifier(_featureClassDataSourceTypeColumn), 10,
                                                              QuoteIdentifier(_featureClassIdColumnColumn),
                                                              128, QuoteIdentifier(
                                                                  _featureClassGeometryColumnColumn), 128,
                                                              QuoteIdentifier(_featureClassGeometryTypeColumn),
                                                              50, QuoteIdentifier(_featureClassMetadataColumn),
                                                              XMLDataType, QuoteIdentifier(
                                                                  _featureClassSpatialReferenceColumn));
                        // The metadata table is created before the OGC table, so that
                        // SynchronizeFeatureClassesOgc, run from CreateMetadataTableOgc, finds a
                        // table to copy from.
                        dbCommand.ExecuteNonQuery();
                        // CreateMetadataTableOgc joins the transaction held in _dbTransaction, but
                        // it catches its own errors. A failed OGC step therefore neither stops nor
                        // rolls back the metadata table created here.
                        CreateMetadataTableOgc();

                        if (isMainTransaction)
                        {
                            _dbTransaction.Commit();
                            _dbTransaction = null;
                        }
                    }
                    catch
                    {
                        if (isMainTransaction)
                        {
                            _dbTransaction.Rollback();
                            _dbTransaction = null;
                        }
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Creates the OGC metadata table
        /// </summary>
        /// <param name="silent">
        /// Set to <see langword="false"/> to notify the user when an object with the OGC metadata table's name already exists
        /// </param>
        internal override void CreateMetadataTableOgc(bool silent = true)
        {
            // Does nothing unless the MaintainOgcMetadata setting is on and a connection object
            // exists.
            if (Squirrel.Settings.Default.MaintainOgcMetadata && _dbConnection != null)
            {
                // The state on entry is saved so that the finally block can restore it. A
                // connection opened here is closed again; one that was already open stays open.
                ConnectionState dbConnectionState = _dbConnection.State;
                try
                {
                    if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    {
                        _dbConnection.Open();
                    }

                    // An existing table or view with the OGC table's name skips creation, and the
                    // existing object is left as it is.
                    if (!ObjectExistsTransaction(ObjectTypes.Both, OgcMetadataTableSchema, _ogcMetadataTable))
                    {
                        try
                        {
                            bool isMainTransaction = false;
                            if (_dbTransaction == null)
                            {
                                // A transaction is started here only when none is pending. Called
                                // from CreateMetadataTable, this method reuses that transaction
                                // and leaves the commit to it.
                                _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable,
                                                                                "CreateOgcMetadataTable");
                                isMainTransaction = true;
                            }

                            using (SqlCommand dbCommand = _dbConnection.CreateCommand())
                            {
                                dbCommand.Transaction = _dbTransaction;
                                dbCommand.CommandTimeout = Squirrel.Settings.Default.CommandTimeout;
                                try
                                {
                                    // {8} is the quoted varchar type and {9} the quoted int type.
                                    // The clustered primary key covers catalog, schema, table name
                                    // and geometry column, so each geometry column of a table can
                                    // have one row.
                                    dbCommand.CommandText = string.Format("CREATE TABLE {0} " +
                                                                          "({1} {8}(128) NOT NULL," +
                                                                          "{2} {8}(128) NOT NULL," +
                                                                          "{3} {8}(256) NOT NULL," +
                                                                          "{4} {8}(256) NOT NULL," +
                                                                          "{5} {9} NOT NULL," +
                                                                          "{6} {9} NOT NULL," +
                                                                          "{7} {8}(30) NOT NULL," +
                                                                          "CONSTRAINT {10} PRIMARY KEY CLUSTERED " +
                                                                          "({1} ASC,{2} ASC,{3} ASC,{4} ASC))",
                                                                          QualifyTableName(OgcMetadataTableSchema,
                                                                                           _ogcMetadataTable, true),
                                                                          QuoteIdentifier("f_table_catalog"),
                                                                          QuoteIdentifier("f_table_schema"),
                                                                          QuoteIdentifier("f_table_name"),
                                                                          QuoteIdentifier("f_geometry_column"),
                                                                          QuoteIdentifier("coord_dimension"),
                                                                          QuoteIdentifier(
                                                                              _featureClassSpatialReferenceColumn),
                                                                          QuoteIdentifier("geometry_type"),
                                                                          QuoteIdentifier("varchar"),
                                                                          QuoteIdentifier("int"),
                                                                          QuoteIdentifier("geometry_columns_pk"));
                                    dbCommand.ExecuteNonQuery();
                                    // The synchronization runs after the table is created and
                                    // before the commit, so the new table starts out with one row
                                    // per registered feature class.
                                    SynchronizeFeatureClassesOgc();

                                    if (isMainTransaction)
                                    {
                                        _dbTransaction.Commit();
                                        _dbTransaction = null;
                                    }
                                }
                                catch
                                {
                                    if (isMainTransaction)
                                    {
                                        _dbTransaction.Rollback();
                                        _dbTransaction = null;
                                    }
                                    throw;
                                }
                            }
                        }
                        catch
                        {
                            throw;
                        }
                    }
                    else
                    {
                        // With silent left at its default of true, an existing object is passed
                        // over without telling the user.
                        if (!silent)
                        {
                            System.Windows.MessageBox.Show(
                                string.Format("There already is an object named [{0}].[dbo].[geometry_columns].",
                                              _dbConnection.Database), Squirrel.Resources.ApplicationName,
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                        }
                    }
                }
                catch
                {
                    //doesn't matter, ignore
                }
                finally
                {
                    // Only a connection that was Closed on entry is closed. A Broken state on
                    // entry is left alone, and an error while closing is ignored.
                    if (dbConnectionState == ConnectionState.Closed)
                    {
                        try
                        {
                            _dbConnection.Close();
                        }
                        // ReSharper disable EmptyGeneralCatchClause
                        catch
                        {
                        }
                        // ReSharper restore EmptyGeneralCatchClause
                    }
                }
            }
        }

        /// <summary>
        /// Synchronizes feature classes in the feature class metadata table with those in the OGC metadata table
        /// </summary>
        private void SynchronizeFeatureClassesOgc()
        {
            // Without an open connection nothing is synchronized and nothing is reported.
            if (_dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
            {
                return;
            }

            // Without the feature class metadata table there are no rows to copy, so the method
            // returns without touching the OGC table.
            if (ObjectExistsTransaction(ObjectTypes.Table, FeatureClassTableSchema, _featureClassTableName))
            {
                using (SqlCommand dbCommand1 = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        dbCommand1.Transaction = _dbTransaction;
                    }
                    dbCommand1.CommandTimeout = Squirrel.Settings.Default.CommandTimeout;
                    // Column ordinals 0 to 4 are the data source schema, data source name,
                    // geometry column, spatial reference and geometry type. The loop below reads
                    // them by these positions.
                    dbCommand1.CommandText = string.Format(
                        "SELECT {0},{1},{2},{3},{4} " + "FROM {5}",
                        QuoteIdentifier(_featureClassDataSourceSchemaColumn),
                        QuoteIdentifier(_featureClassDataSourceColumn),
                        QuoteIdentifier(_featureClassGeometryColumnColumn),
                        QuoteIdentifier(_featureClassSpatialReferenceColumn),
                        QuoteIdentifier(_featureClassGeometryTypeColumn),
                        QualifyTableName(FeatureClassTableSchema, _featureClassTableName, true));

                    // Commands 2 to 4 run while this reader is still open on the same connection.
                    // SQL Server allows that only when the connection string enables
                    // MultipleActiveResultSets.
                    using (SqlDataReader dbReader = dbCommand1.ExecuteReader())
                    {
                        using (SqlCommand dbCommand2 = _dbConnection.CreateCommand())
                        {
                            using (SqlCommand dbCommand3 = _dbConnection.CreateCommand())
                            {
                                using (SqlCommand dbCommand4 = _dbConnection.CreateCommand())
                                {
                                    if (_dbTransaction != null)
                                    {
                                        dbCommand2.Transaction = _dbTransaction;
                                        dbCommand3.Transaction = _dbTransaction;
                                        dbCommand4.Transaction = _dbTransaction;
                                    }
                                    dbCommand2.CommandTimeout = Squirrel.Settings.Default.CommandTimeout;
                                    dbCommand3.CommandTimeout = Squirrel.Settings.Default.CommandTimeout;
                                    dbCommand4.CommandTimeout = Squirrel.Settings.Default.CommandTimeout;
                                    // Parameter positions are 0 catalog, 1 schema, 2 table name, 3
                                    // geometry column, 4 coord_dimension, 5 spatial reference and
                                    // 6 geometry type. The loop sets them by index, so the Add
                                    // calls below must keep this order.
                                    dbCommand2.CommandText = "INSERT INTO " +
                                                             QualifyTableName(OgcMetadataTableSchema, _ogcMetadataTable,
                                                                              true) + " (" +
                                                             QuoteIdentifier("f_table_catalog") + "," +
                                                             QuoteIdentifier("f_table_schema") + "," +
                                                             QuoteIdentifier("f_table_name") + "," +
                                                             QuoteIdentifier("f_geometry_column") + "," +
                                                             QuoteIdentifier("coord_dimension") + "," +
                                                             QuoteIdentifier(_featureClassSpatialReferenceColumn) + "," +
                                                             QuoteIdentifier("geometry_type") + ") VALUES (" +
                                                             ParameterName("f_table_catalog") + "," +
                                                             ParameterName("f_table_schema") + "," +
                                                             ParameterName("f_table_name") + "," +
                                                             ParameterName("f_geometry_column") + "," +
                                                             ParameterName("coord_dimension") + "," +
                                                             ParameterName(_featureClassSpatialReferenceColumn) + "," +
                                                             ParameterName("geometry_type") + ")";
                                    // The catalog parameter is fixed to the current database name.
                                    // Its inferred SqlDbType serves as the type of the other text
                                    // parameters, whose values are set per row.
                                    SqlParameter dbStr = new SqlParameter(ParameterName("f_table_catalog"),
                                                                          _dbConnection.Database);
                                    dbCommand2.Parameters.Add(dbStr);
                                    dbCommand2.Parameters.Add(new SqlParameter(ParameterName("f_table_schema"),
                                                                               dbStr.SqlDbType));
                                    dbCommand2.Parameters.Add(new SqlParameter(ParameterName("f_table_name"),
                                                                               dbStr.SqlDbType));
                                    dbCommand2.Parameters.Add(new SqlParameter(ParameterName("f_geometry_column"),
                                                                               dbStr.SqlDbType));
                                    // coord_dimension is always written as 2. Its int type also
                                    // serves as the type of the spatial reference parameter.
                                    SqlParameter dbInt = new SqlParameter(ParameterName("coord_dimension"), 2);
                                    dbCommand2.Parameters.Add(dbInt);
                                    dbCommand2.Parameters.Add(new SqlParameter(
                                                                  ParameterName(_featureClassSpatialReferenceColumn),
                                                                  dbInt.SqlDbType));
                                    dbCommand2.Parameters.Add(new SqlParameter(ParameterName("geometry_type"),
                                                                               dbStr.SqlDbType));

                                    // Parameter positions are 0 coord_dimension, 1 spatial
                                    // reference, 2 geometry type, 3 catalog, 4 schema, 5 table
                                    // name and 6 geometry column, matching the indexes set in the
                                    // update case.
                                    dbCommand3.CommandText = "UPDATE " +
                                                             QualifyTableName(OgcMetadataTableSchema, _ogcMetadataTable,
                                                                              true) + " SET " +
                                                             QuoteIdentifier("coord_dimension") + " = " +
                                                             ParameterName("coord_dimension") + "," +
                                                             QuoteIdentifier(_featureClassSpatialReferenceColumn) +
                                                             " = " + ParameterName(_featureClassSpatialReferenceColumn) +
                                                             "," + QuoteIdentifier("geometry_type") + " = " +
                                                             ParameterName("geometry_type") + " WHERE " +
                                                             QuoteIdentifier("f_table_catalog") + " = " +
                                                             ParameterName("f_table_catalog") + " AND " +
                                                             QuoteIdentifier("f_table_schema") + " = " +
                                                             ParameterName("f_table_schema") + " AND " +
                                                             QuoteIdentifier("f_table_name") + " = " +
                                                             ParameterName("f_table_name") + " AND " +
                                                             QuoteIdentifier("f_geometry_column") + " = " +
                                                             ParameterName("f_geometry_column");
                                    dbCommand3.Parameters.AddWithValue(ParameterName("coord_dimension"), 2);
                                    dbCommand3.Parameters.Add(new SqlParameter(
                                                                  ParameterName(_featureClassSpatialReferenceColumn),
                                                                  dbInt.SqlDbType));
                                    dbCommand3.Parameters.Add(new SqlParameter(ParameterName("geometry_type"),
                                                                               dbStr.SqlDbType));
                                    dbCommand3.Parameters.AddWithValue(ParameterName("f_table_catalog"),
                                                                       _dbConnection.Database);
                                    dbCommand3.Parameters.Add(new SqlParameter(ParameterName("f_table_schema"),
                                                                               dbStr.SqlDbType));
                                    dbCommand3.Parameters.Add(new SqlParameter(ParameterName("f_table_name"),
                                                                               dbStr.SqlDbType));
                                    dbCommand3.Parameters.Add(new SqlParameter(ParameterName("f_geometry_column"),
                                                                               dbStr.SqlDbType));

                                    // The count filters on the same four columns that form the OGC
                                    // table's primary key, with positions 0 catalog and 1 to 3
                                    // schema, table name and geometry column.
                                    dbCommand4.CommandText = "SELECT COUNT(*) " + "FROM " +
                                                             QualifyTableName(OgcMetadataTableSchema, _ogcMetadataTable,
                                                                              true) + " WHERE " +
                                                             QuoteIdentifier("f_table_catalog") + " = " +
                                                             ParameterName("f_table_catalog") + " AND " +
                                                             QuoteIdentifier("f_table_schema") + " = " +
                                                             ParameterName("f_table_schema") + " AND " +
                                                             QuoteIdentifier("f_table_name") + " = " +
                                                             ParameterName("f_table_name") + " AND " +
                                                             QuoteIdentifier("f_geometry_column") + " = " +
                                                             ParameterName("f_geometry_column");
                                    dbCommand4.Parameters.AddWithValue(ParameterName("f_table_catalog"),
                                                                       _dbConnection.Database);
                                    dbCommand4.Parameters.Add(new SqlParameter(ParameterName("f_table_schema"),
                                                                               dbStr.SqlDbType));
                                    dbCommand4.Parameters.Add(new SqlParameter(ParameterName("f_table_name"),
                                                                               dbStr.SqlDbType));
                                    dbCommand4.Parameters.Add(new SqlParameter(ParameterName("f_geometry_column"),
                                                                               dbStr.SqlDbType));

                                    // Each metadata row is handled on its own: counted, then
                                    // inserted or updated. Rows in the OGC table with no metadata
                                    // row are left untouched.
                                    while (dbReader.Read())
                                    {
                                        // GetString throws on a NULL value, so a metadata row with
                                        // a null schema, table or geometry column name ends the
                                        // synchronization with an exception.
                                        dbCommand4.Parameters[1].Value = dbReader.GetString(0);
                                        dbCommand4.Parameters[2].Value = dbReader.GetString(1);
                                        dbCommand4.Parameters[3].Value = dbReader.GetString(2);

                                        // COUNT(*) returns an int, so the cast holds. When the OGC
                                        // table has the primary key created above, the count can
                                        // only be 0 or 1. Any higher count goes to default and
                                        // leaves the rows as they are.
                                        switch ((int) dbCommand4.ExecuteScalar())
                                        {
                                            case 0: //insert a new feature class
                                                dbCommand2.Parameters[1].Value = dbCommand4.Parameters[1].Value;
                                                dbCommand2.Parameters[2].Value = dbCommand4.Parameters[2].Value;
                                                dbCommand2.Parameters[3].Value = dbCommand4.Parameters[3].Value;
                                                // The spatial reference is read as an int from
                                                // ordinal 3, which matches the int column in the
                                                // metadata table.
                                                dbCommand2.Parameters[5].Value = dbReader.GetInt32(3);
                                                // The stored geometry type string is turned into an
                                                // esri geometry type and then into its OGC name. For
                                                // example, a polygon type is written under its OGC
                                                // spelling rather than the stored text.
                                                dbCommand2.Parameters[6].Value =
                                                    GeometryTypeConverter.esriGeometryTypeToStringOgc(
                                                        GeometryTypeConverter.geometryTypeStringToEsriGeometryType(
                                                            dbReader.GetString(4)));
                                                dbCommand2.ExecuteNonQuery();
                                                break;
                                            case 1: //update an existing feature class
                                                dbCommand3.Parameters[1].Value = dbReader.GetInt32(3);
                                                dbCommand3.Parameters[2].Value =
                                                    GeometryTypeConverter.esriGeometryTypeToStringOgc(
                                                        GeometryTypeConverter.geometryTypeStringToEsriGeometryType(
                                                            dbReader.GetString(4)));
                                                // The key values are copied from the count command,
                                                // which already holds this row's schema, table and
                                                // geometry column.
                                                dbCommand3.Parameters[4].Value = dbCommand4.Parameters[1].Value;
                                                dbCommand3.Parameters[5].Value = dbCommand4.Parameters[2].Value;
                                                dbCommand3.Parameters[6].Value = dbCommand4.Parameters[3].Value;
                                                dbCommand3.ExecuteNonQuery();
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines if the domains table exists and adds missing columns, if any.
        /// </summary>
        /// <returns><see langword="true"/> if the domains table exists, <see langword="false"/> otherwise</returns>
        internal override bool HasDomainsTable()
        {
            // Finding the table also calls UpdateDomainsTableSchema, so this check can change the
            // domains table's schema, not just report on it.
            if (ObjectExistsTransaction(ObjectTypes.Both, DomainsTableSchema, DomainsTableName))
            {
                UpdateDomainsTableSchema(false, null);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates the domains table
        /// </summary>
        internal override void CreateDomainsTable()
        {
            // Without an open connection the method returns and creates nothing.
            if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
            {
                try
                {
                    bool isMainTransaction = false;
                    if (_dbTransaction == null)
                    {
                        _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable, "CreateDomainsTable");
                        isMainTransaction = true;
                    }

                    using (SqlCommand dbCommand = _dbConnection.CreateCommand())
                    {
                        dbCommand.Transaction = _dbTransaction;
                        dbCommand.CommandTimeout = Squirrel.Settings.Default.CommandTimeout;

                        try
                        {
                            string schemaName = ParameterName("schemaName");
                            string tableName = ParameterName("tableName");
                            string columnName = ParameterName("columnName");
                            // Reads the data type and length of the metadata table's name column.
                            // The domains table's feature class column then copies them, which
                            // keeps it compatible with the foreign key added below.
                            dbCommand.CommandText =
                                "SELECT [DATA_TYPE],[CHARACTER_MAXIMUM_LENGTH] " +
                                "FROM [INFORMATION_SCHEMA].[COLUMNS] " +
                                "WHERE [TABLE_SCHEMA] = " + schemaName + " AND [TABLE_NAME] = " + tableName + 
                                " AND [COLUMN_NAME] = " + columnName;
                            dbCommand.Parameters.Add(new SqlParameter(schemaName, UnquoteIdentifier(FeatureClassTableSchema)));
                            dbCommand.Parameters.Add(new SqlParameter(tableName, UnquoteIdentifier(FeatureClassTableName)));
                            dbCommand.Parameters.Add(new SqlParameter(columnName, UnquoteIdentifier(_featureClassNameColumn)));

                            DataTable dataTypeTable = new DataTable();
                            SqlDataAdapter dbAdapater = new SqlDataAdapter(dbCommand);
                            dbAdapater.Fill(dataTypeTable);
                            string columnDataType = string.Format("{0}({1})", QuoteIdentifier("nvarchar"), 128);
                            // One matching row gives that column's type. For example, nvarchar
                            // with length 128 gives "<quoted nvarchar>(128)". No match falls back
                            // to nvarchar(128).
                            if (dataTypeTable.Rows.Count == 1)
                            {
                                DataRow dataTypeRow = dataTypeTable.Rows[0];
                                columnDataType = QuoteIdentifier(dataTypeRow["DATA_TYPE"].ToString()) + "(" +
                                                 dataTypeRow["CHARACTER_MAXIMUM_LENGTH"] + ")";
                            }
                            else //assume a legacy metadata table
                            {
                                columnDataType = string.Format("{0}({1})", QuoteIdentifier("nvarchar"), 128);
                            }
                            dbAdapater.Dispose();
                            dataTypeTable.Dispose();

                            string domainsTable = QualifyTableName(DomainsTableSchema, _domainsTableName, true);
                            // For example, a DomainsTableSchema of "dbo" gives the prefix
                            // "dbo_arcsquirreldomains", so the primary key is named
                            // "PK_dbo_arcsquirreldomains". Constraint names then differ between
                            // schemas.
                            string objectPrefix = DomainsTableSchema + "_" + "arcsquirreldomains";
                            string metadataTable = QualifyTableName(FeatureClassTableSchema, _featureClassTableName, true);
                            string textFieldType = QuoteIdentifier(_textFieldTypeSplitRegex.Split(TextFieldType).First());
                            // The primary key of feature class name plus column name allows one
                            // domain per field. Domain type, split policy and merge policy are
                            // limited to 20 characters, and the range bounds are nullable floats.
                            dbCommand.CommandText = "CREATE TABLE " + domainsTable + " " +
                                                    "(" + QuoteIdentifier(_domainFeatureClassNameColumn) + " " + columnDataType + " NOT NULL" +
                                                    string.Format(",{0} {1} ({2}) NOT NULL", QuoteIdentifier(_domainColumnNameColumn), textFieldType, 128) +
                                                    string.Format(",{0} {1} ({2}) NOT NULL", QuoteIdentifier(_domainTypeColumn), textFieldType, 20) +
                                                    "," + QuoteIdentifier(_rangeDomainMinValueColumn) + " " + QuoteIdentifier("float") + " NULL," +
                                                    QuoteIdentifier(_rangeDomainMaxValueColumn) + " " + QuoteIdentifier("float") + " NULL" +
                                                    string.Format(",{0} {1} ({2}) NULL", QuoteIdentifier(_lutSchemaColumn), textFieldType, 128) +
                                                    string.Format(",{0} {1} ({2}) NULL", QuoteIdentifier(_lutNameColumn), textFieldType, 128) +
                                                    string.Format(",{0} {1}({2}) NOT NULL", QuoteIdentifier(_domainSplitPolicyColumn), textFieldType, 20) +
                                                    string.Format(",{0} {1}({2}) NOT NULL", QuoteIdentifier(_domainMergePolicyColumn), textFieldType, 20) +
                                                    ",CONSTRAINT " + QuoteIdentifier("PK_" + objectPrefix) + " PRIMARY KEY CLUSTERED ("
                                                    + QuoteIdentifier(_domainFeatureClassNameColumn) + ", "
                                                    + QuoteIdentifier(_domainColumnNameColumn) + "))";
                            dbCommand.ExecuteNonQuery();

                            // A coded value domain must name a lookup table schema and name. A
                            // range domain must name neither, and its minimum must not exceed its
                            // maximum. A NULL bound makes the comparison unknown, which a CHECK
                            // constraint accepts.
                            dbCommand.CommandText = "ALTER TABLE " + domainsTable +
                                                    "  WITH CHECK ADD CONSTRAINT " + QuoteIdentifier("CK_" + objectPrefix + "_domaintype" ) +
                                                    " CHECK ((" +
                                                    QuoteIdentifier(_domainTypeColumn) + " = '" +
                                                    EsriEnumValueToName(esriDomainType.esriDTCodedValue) + "' AND " +
                                                    QuoteIdentifier(_lutSchemaColumn) + " IS NOT NULL AND " +
                                                    QuoteIdentifier(_lutNameColumn) + " IS NOT NULL) OR (" +
                                                    QuoteIdentifier(_domainTypeColumn) + " = '" +
                                                    EsriEnumValueToName(esriDomainType.esriDTRange) + "' AND " +
                                                    QuoteIdentifier(_lutSchemaColumn) + " IS NULL AND " +
                                                    QuoteIdentifier(_lutNameColumn) + " IS NULL AND " +
                                                    QuoteIdentifier(_rangeDomainMinValueColumn) + " <= " +
                                                    QuoteIdentifier(_rangeDomainMaxValueColumn) + "))";
                            dbCommand.ExecuteNonQuery();

                            // The split policy column accepts only the names that EsriEnumToList
                            // produces for esriSplitPolicyType. The merge policy constraint below
                            // does the same for esriMergePolicyType.
                            dbCommand.CommandText = "ALTER TABLE " + domainsTable + " " +
                                                    "WITH CHECK ADD CONSTRAINT " + QuoteIdentifier("CK_" + objectPrefix + "_splitpolicy" ) +
                                                    " CHECK (" + QuoteIdentifier(_domainSplitPolicyColumn) + " IN (" + 
                                                    EsriEnumToList<esriSplitPolicyType>() + "))";
                            dbCommand.ExecuteNonQuery();

                            dbCommand.CommandText = "ALTER TABLE " + domainsTable + " " +
                                                    "WITH CHECK ADD CONSTRAINT " + QuoteIdentifier("CK_" + objectPrefix + "_mergepolicy" ) +
                                                    " CHECK (" + QuoteIdentifier(_domainMergePolicyColumn) + " IN (" + 
                                                    EsriEnumToList<esriMergePolicyType>() + "))";
                            dbCommand.ExecuteNonQuery();
                            
                            // The cascades delete a feature class's domain rows when its metadata
                            // row is deleted. They also update those rows when the feature class
                            // name changes.
                            dbCommand.CommandText = "ALTER TABLE " + domainsTable + " " +
                                                    "ADD CONSTRAINT " + QuoteIdentifier("FK_" + objectPrefix + "_arcsquirrelmetadata" ) +
                                                    " FOREIGN KEY(" + QuoteIdentifier(_domainFeatureClassNameColumn) + ") REFERENCES " + 
                                                    metadataTable + "(" + QuoteIdentifier(_featureClassNameColumn) + ") ON DELETE CASCADE ON UPDATE CASCADE";
                            dbCommand.ExecuteNonQuery();

                            // The trigger is created with the same command and transaction, so it
                            // is rolled back together with the table if a later step fails.
                            CreateDomainsTableTrigger(dbCommand);

                            if (isMainTransaction)
                            {
                                _dbTransaction.Commit();
                                _dbTransaction = null;
                            }
                        }
                        catch
                        {
                            // A failure at any step drops the whole domains table setup, but only
                            // when this call owns the transaction; otherwise the error goes to the
                            // owning caller.
                            if (isMainTransaction)
                            {
                                _dbTransaction.Rollback();
                                _dbTransaction = null;
                            }
                            throw;
                        }
                    }
                }
                catch
                {
                    throw;
                }
            }
        }
    }
}

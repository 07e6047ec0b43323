/*
 * Reads and writes feature-class data and registration rows in a SQL Server database through the
 * connection and transaction that the class holds. The loading method copies features from ArcGIS
 * feature classes into an existing table, mapping source fields to target columns and converting
 * each shape through GetGeometry. Other methods clear a user's row locks, classify a data source
 * as table or view, and add or remove a feature class's catalogue row together with its OGC
 * metadata and, on request, unused lookup tables. Methods that write share _dbTransaction: they
 * join a transaction already open on the connection, or begin their own and only then commit or
 * roll it back. LoadData, InsertFeatureClass and DeleteFeatureClass open a closed connection and
 * close it again when done; the other two methods act only on an already open connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    internal abstract partial class DbMssql : DbBaseClass
    {
        /// <summary>
        /// Sets the lock column to NULL on every row of the data source that the current UserName
        /// has locked. When the connection is missing or not open the method does nothing and
        /// reports nothing.
        /// </summary>
        internal override void UnlockUsersFeatures(DbFeatureClass dbFClass)
        {
            try
            {
                // State is a flags value, so the Open bit is tested rather than the whole value.
                // This method never opens the connection itself.
                if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        // The same quoted lock column is used in both SET and WHERE through the
                        // repeated {1}. The user name goes in as a parameter, not as text in the
                        // SQL.
                        cmd.CommandText = string.Format(@"UPDATE {0} SET {1} = NULL WHERE {1} = {2}",
                            QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource),
                            QuoteIdentifier(Properties.Resources.LockedByColumn),
                            ParameterName("userName"));
                        cmd.Parameters.Add(new SqlParameter(ParameterName("userName"), UserName));
                        // SqlClient refuses to run a command on a connection with a pending local
                        // transaction unless the command is enlisted in it, so the command joins
                        // _dbTransaction when one exists.
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Looks up the data source in the connection's Tables metadata and returns Table for a
        /// base table and View for a view. Unknown is returned when the connection is not open,
        /// when no row matches, or when the type is anything else.
        /// </summary>
        internal override DbFeatureClass.DataSourceTypeEnum GetDataSourceType(DbFeatureClass dbFClass)
        {
	        try
	        {
                if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    // The Tables restrictions are catalog, schema, table name and table type;
                    // catalog and type stay null, so they match anything.
                    var restrictions = new string[4];
                    restrictions[1] = UnquoteIdentifier(dbFClass.DataSourceSchema);
                    restrictions[2] = UnquoteIdentifier(dbFClass.DataSource);
                    // In this collection the fourth column, index 3, is TABLE_TYPE, which holds
                    // "BASE TABLE" or "VIEW".
                    var tablesSchema = _dbConnection.GetSchema(SqlClientMetaDataCollectionNames.Tables, restrictions);
                    // Only the first matching row is examined.
                    if (tablesSchema.Rows.Count > 0)
                    {
                        if (tablesSchema.Rows[0][3].ToString() == "BASE TABLE")
                        {
                            return DbFeatureClass.DataSourceTypeEnum.Table;
                        }
                        else if (tablesSchema.Rows[0][3].ToString() == "VIEW")
                        {
                            return DbFeatureClass.DataSourceTypeEnum.View;
                        }
                    }
                }
                return DbFeatureClass.DataSourceTypeEnum.Unknown;
	        }
	        catch
	        {
                throw;
	        }
        }

        /// <summary>
        /// Copies features from one or more ArcGIS feature classes into the existing target table
        /// and returns the number of rows the server reports as inserted. It returns -1 when an
        /// argument or the connection is null, sourceFullNames is empty, the target is not found,
        /// no target column or field mapping is usable, or an error occurs. Errors are shown in a
        /// message box rather than thrown. fieldMap maps target column names (keys) to source field
        /// names (values).
        /// </summary>
        internal override int LoadData(DbFeatureClass dbFClass, List<string> sourceFullNames, Dictionary<string, string> fieldMap, string whereClause, IStatusBar statusBar = null)
        {
            if (_dbConnection != null && dbFClass != null && sourceFullNames != null && sourceFullNames.Any())
            {
                // The state at entry is kept so that the outer finally closes the connection only
                // if this method opened it.
                var connectionState = _dbConnection.State;
                try
                {
                    if ((connectionState & ConnectionState.Open) != ConnectionState.Open)
                    {
                        _dbConnection.Open();
                    }
                    // When the target is not found under ObjectTypes.Table, nothing else runs and
                    // the method falls through to return -1.
                    if (ObjectExistsTransaction(ObjectTypes.Table, dbFClass.DataSourceSchema, dbFClass.DataSource))
                    {
                        // Only a transaction begun here is committed or rolled back by this
                        // method; a caller's transaction is only joined.
                        bool localTransaction = (_dbTransaction == null);
                        if (localTransaction)
                        {
                            _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                        }
                        var sourceFeatureClasses = new List<IFeatureClass>();
                        try
                        {
                            var targetFields = new Dictionary<string, SqlDbType>();
                            using (var cmd = _dbConnection.CreateCommand())
                            {
                                cmd.Transaction = _dbTransaction;
                                // Lists the columns of the user table ('U') in ordinal order with
                                // their type names, leaving out identity columns so the INSERT
                                // never names them. Schema and name arrive as parameters and are
                                // quoted by QUOTENAME on the server.
                                cmd.CommandText = string.Format(
                                    @"SELECT c.[name] AS [COLUMN_NAME] ,ISNULL(TYPE_NAME(c.[system_type_id]),t.[name]) AS [DATA_TYPE] FROM [sys].[objects] o INNER JOIN [sys].[columns] c ON c.[object_id] = o.[object_id] LEFT JOIN [sys].[types] t ON c.[user_type_id] = t.[user_type_id] WHERE o.[type] = 'U' AND c.[is_identity] = 0 AND o.[object_id] = OBJECT_ID(QUOTENAME({0}) + '.' + QUOTENAME({1})) ORDER BY COLUMNPROPERTY(c.[object_id],c.[name],'ordinal')",
                                    ParameterName("dataSourceSchema"),
                                    ParameterName("dataSource"));
                                cmd.Parameters.AddWithValue(ParameterName("dataSourceSchema"), dbFClass.DataSourceSchema);
                                cmd.Parameters.AddWithValue(ParameterName("dataSource"), dbFClass.DataSource);
                                try
                                {
                                    using (var rdr = cmd.ExecuteReader())
                                    {
                                        // SqlDbType names are matched to SQL type names without
                                        // regard to case, so "int" maps to Int and "nvarchar" to
                                        // NVarChar; "numeric" has no such name and maps to Decimal.
                                        // Columns whose type has no SqlDbType name, such as
                                        // geometry, are left out of targetFields.
                                        var qualifiedSqlDbTypes = (from tn in Enum.GetNames(typeof(SqlDbType))
                                                                   select tn).ToDictionary(tn => tn, tn => (SqlDbType)Enum.Parse(typeof(SqlDbType), tn), StringComparer.InvariantCultureIgnoreCase);
                                        qualifiedSqlDbTypes.Add("numeric", SqlDbType.Decimal);
                                        while (rdr.Read())
                                        {
                                            SqlDbType type;
                                            // Rows with a null name or type are skipped. Keys are
                                            // the column names exactly as the server returns them.
                                            if (!rdr.IsDBNull(0) && !rdr.IsDBNull(1) && qualifiedSqlDbTypes.TryGetValue(rdr.GetString(1), out type))
                                            {
                                                targetFields.Add(rdr.GetString(0), type);
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    // The transaction is rolled back and cleared before the
                                    // rethrow, so the later handlers find _dbTransaction null and
                                    // do not roll back a second time.
                                    if (localTransaction && _dbTransaction != null)
                                    {
                                        _dbTransaction.Rollback();
                                        _dbTransaction = null;
                                    }
                                    throw;
                                }
                            }
                            // For example, a table holding only an identity column and a geometry
                            // column ends here, because neither column reaches targetFields.
                            if (!targetFields.Any())
                            {
                                return -1;
                            }

                            // With no map given, each target column maps to a source field of the
                            // same name. With a map, entries whose source name is null or empty
                            // are dropped, so {"NAME":"name","CODE":""} becomes {"NAME":"name"}.
                            fieldMap = fieldMap == null
                                ? targetFields.ToDictionary(ts => ts.Key, ts => ts.Key)
                                : fieldMap.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value);
                            if (!fieldMap.Any())
                            {
                                return -1;
                            }

                            // A null filter makes FeatureCount and Search below cover every
                            // feature.
                            IQueryFilter qryFilter = null;
                            if (!string.IsNullOrEmpty(whereClause))
                            {
                                qryFilter = new QueryFilterClass()
                                {
                                    WhereClause = whereClause
                                };
                            }

                            // Sources are opened all or nothing: if any name cannot be opened or
                            // is not a feature class, the list is emptied. The load loop then has
                            // nothing to do, and the method commits and returns 0.
                            foreach (string sourceFullName in sourceFullNames)
                            {
                                IGxObject gxObject;
                                if (GxGisqConnectionFileFactory.TryOpenCatalogObject(sourceFullName, out gxObject))
                                {
                                    IFeatureClass sourceFeatureClass = gxObject.InternalObjectName.Open() as IFeatureClass;
                                    if (sourceFeatureClass != null)
                                    {
                                        sourceFeatureClasses.Add(sourceFeatureClass);
                                        continue;
                                    }
                                }
                                sourceFeatureClasses.Clear();
                                break;
                            }

                            // No-op delegates stand in when there is no status bar, so the feature
                            // loop calls them without testing for null.
                            Action<string> statusBar_UpdateProgressText = null;
                            Action statusBar_StepProgressBar = null;
                            if (statusBar == null)
                            {
                                statusBar_UpdateProgressText = s => { };
                                statusBar_StepProgressBar = () => { };
                            }
                            else
                            {
                                // The count uses the same filter as the later searches, so the bar
                                // ends full once every source has been read.
                                long totalFeatureCount = sourceFeatureClasses.Sum(fc => fc.FeatureCount(qryFilter));

                                var progressor = statusBar.ProgressBar;
                                progressor.MinRange = 0;
                                // MaxRange is an int, so a total above int.MaxValue is capped; the
                                // bar then fills before the last features are loaded.
                                if (totalFeatureCount > int.MaxValue)
                                {
                                    progressor.MaxRange = int.MaxValue;
                                }
                                else
                                {
                                    progressor.MaxRange = Convert.ToInt32(totalFeatureCount);
                                }
                                progressor.StepValue = 1;
                                progressor.Show();

                                statusBar_UpdateProgressText = s =>
                                {
                                    progressor.Message = string.Format("Loading from {0}...", s);
                                };
                                statusBar_StepProgressBar = () =>
                                {
                                    progressor.Step();
                                };
                            }

                            int loadedRows = 0;
                            foreach (IFeatureClass sourceFeatureClass in sourceFeatureClasses)
                            {
                                // The progress message shows the source's alias name, not its full
                                // name.
                                statusBar_UpdateProgressText(sourceFeatureClass.AliasName);
                                // Keeps map entries whose target name matches a target column,
                                // comparing without regard to case. FindField gives -1 when the
                                // source has no such field, and that entry is skipped.
                                var fieldsPropertyJoin = targetFields.Join(
                                    fieldMap.Select(kv => new { TargetFieldName = kv.Key, SourceFieldName = kv.Value, SourceFieldOrdinal = sourceFeatureClass.FindField(kv.Value) }).Where(fm => fm.SourceFieldOrdinal != -1),
                                    ts => ts.Key.ToLower(),
                                    fm => fm.TargetFieldName.ToLower(),
                                    (ts, fm) => fm);
                                // A fresh parameter set is built for each source because the field
                                // ordinals differ from source to source.
                                var dbParameters = new DbParametersMssql(this, dbFClass);
                                foreach (var fm in fieldsPropertyJoin)
                                {
                                    // Only the matched target that equals the geometry column name
                                    // exactly, with case, is given GeometryFieldType.
                                    dbParameters.AddParameter(fm.TargetFieldName, fm.SourceFieldName, fm.TargetFieldName.Equals(dbFClass.GeometryColumn) ? GeometryFieldType : null);
                                }
                                // Geometry has no SqlDbType name and so is normally missing from
                                // targetFields. In that case a parameter for it is added here with
                                // DbType.Object and GeometryFieldType.
                                if (!targetFields.ContainsKey(dbFClass.GeometryColumn))
                                {
                                    dbParameters.AddParameter(dbFClass.GeometryColumn, DbType.Object, GeometryFieldType);
                                }
                                var parameters = dbParameters.Parameters();
                                // Keyed by source field ordinal. If two targets use the same
                                // source field, ToDictionary throws. That exception is caught
                                // below and the transaction is rolled back.
                                var parametersIndexed = parameters.
                                    Join(
                                        fieldsPropertyJoin,
                                        p => p.SourceColumn.ToLower(),
                                        jf => jf.TargetFieldName.ToLower(),
                                        (p, jf) => new { jf.SourceFieldOrdinal, Parameter = p }).
                                    ToDictionary(a => a.SourceFieldOrdinal, a => a.Parameter);
                                // The geometry parameter is found by a case-blind match on the
                                // geometry column name. SingleOrDefault throws if more than one
                                // parameter matches.
                                var parameterGeometry = parameters.SingleOrDefault(p => string.Equals(p.SourceColumn, dbFClass.GeometryColumn, StringComparison.CurrentCultureIgnoreCase));
                                // A source with none of the mapped fields gets no INSERT at all,
                                // and its geometry is not loaded either.
                                if (parametersIndexed.Any())
                                {
                                    using (var cmd = _dbConnection.CreateCommand())
                                    {
                                        cmd.CommandText = string.Format(
                                            @"INSERT INTO {0} ({1}) VALUES ({2})",
                                            QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource),
                                            dbParameters.Fields(),
                                            dbParameters.InsertFields());
                                        // The same parameter objects serve for every row; only
                                        // their values are overwritten for each feature.
                                        cmd.Parameters.AddRange(parameters);
                                        cmd.Transaction = _dbTransaction;
                                        IFeature sourceFeature;
                                        IFeatureCursor sourceFeatures = null;
                                        try
                                        {
                                            // A recycling cursor reuses one feature object on each
                                            // NextFeature call. That is safe here because the
                                            // values are read and sent before the next call.
                                            sourceFeatures = sourceFeatureClass.Search(qryFilter, true);
                                            while ((sourceFeature = sourceFeatures.NextFeature()) != null)
                                            {
                                                statusBar_StepProgressBar();
                                                foreach (var a in parametersIndexed)
                                                {
                                                    // Each key is the source field ordinal from
                                                    // FindField, so values are read by position and not
                                                    // by name.
                                                    a.Value.Value = sourceFeature.get_Value(a.Key);
                                                }
                                                // A null result from GetGeometry becomes DBNull, so
                                                // the row gets SQL NULL geometry instead of failing
                                                // on a null parameter value.
                                                parameterGeometry.Value = GetGeometry(sourceFeature.Shape) ?? DBNull.Value;
                                                // The count adds up the rows each INSERT reports, so
                                                // a source that yields 500 features typically adds
                                                // 500.
                                                loadedRows += cmd.ExecuteNonQuery();
                                            }
                                        }
                                        catch
                                        {
                                            throw;
                                        }
                                        finally
                                        {
                                            if (sourceFeatures != null)
                                            {
                                                // The cursor's COM reference is released at once,
                                                // even after an error, instead of waiting for
                                                // garbage collection.
                                                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sourceFeatures);
                                                sourceFeatures = null;
                                            }
                                        }
                                    }
                                }
                            }

                            // A caller's transaction is left open, so the inserted rows become
                            // permanent only when the caller commits.
                            if (localTransaction && _dbTransaction != null)
                            {
                                _dbTransaction.Commit();
                                _dbTransaction = null;
                            }
                            return loadedRows;
                        }
                        catch (SqlException ex)
                        {
                            // After this handler or the next one runs, execution continues to the
                            // final return of -1. Only a transaction begun here is rolled back; a
                            // caller's transaction is left for the caller to end.
                            if (localTransaction && _dbTransaction != null)
                            {
                                // The transaction is cleared after the rollback so the finally
                                // block below does not try to roll it back again.
                                _dbTransaction.Rollback();
                                _dbTransaction = null;
                                MessageBox.Show(string.Format("SQL Server error:\n{0}\n\nDatabase transaction has been rolled back.", ex.Message), Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else
                            {
                                MessageBox.Show(string.Format("SQL Server error:\n{0}", ex.Message), Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other failure, for example from ArcGIS or a duplicate key in
                            // parametersIndexed, is handled like a SQL error: an own transaction
                            // is rolled back, and the user is told.
                            if (localTransaction && _dbTransaction != null)
	                        {
                                _dbTransaction.Rollback();
                                _dbTransaction = null;
                                MessageBox.Show(string.Format("{0}\n\nDatabase transaction has been rolled back.", ex.Message), Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
	                        }
                            else
                            {
                                MessageBox.Show(string.Format("SQL Server error:\n{0}", ex.Message), Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                        finally
                        {
                            // A transaction begun here is still open only after an early return,
                            // when nothing has been inserted.
                            if (localTransaction && _dbTransaction != null)
                            {
                                _dbTransaction.Rollback();
                                _dbTransaction = null;
                            }
                            if (sourceFeatureClasses != null)
                            {
                                // Each opened source feature class is removed from the list and
                                // its COM reference released, whether the load succeeded or not.
                                while (sourceFeatureClasses.Any())
                                {
                                    var sourceFeatureClass = sourceFeatureClasses.First();
                                    sourceFeatureClasses.RemoveAt(0);
                                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sourceFeatureClass);
                                    sourceFeatureClass = null;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the inner block, such as opening the connection,
                    // the existence check, or an exception raised inside the inner handlers.
                    MessageBox.Show(string.Format("{0}\n\nNo data were written to the database.", ex.Message), Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // The connection is closed only if it was exactly Closed at entry, so a
                    // connection the caller opened stays open.
                    if (connectionState == ConnectionState.Closed && _dbConnection != null && _dbConnection.State != ConnectionState.Closed)
                    {
                        _dbConnection.Close();
                    }
                    if (statusBar != null)
                    {
                        // The progress bar is hidden even after an error or an early return.
                        statusBar.HideProgressBar();
                    }
                }
            }
            // Reached when the preconditions fail, when the target is not found, or after an error
            // has been shown.
            return -1;
        }

        /// <summary>
        /// Adds a row for dbFClass to the feature-class catalogue table, then adds its OGC metadata
        /// through InsertFeatureClassOgc, both inside one transaction. Throws when there is no
        /// connection; on any error an own transaction is rolled back and the exception is
        /// rethrown.
        /// </summary>
        internal override void InsertFeatureClass(DbFeatureClass dbFClass)
        {
	        try
	        {
                if (_dbConnection != null)
                {
                    // The state at entry decides in the finally block whether this method closes
                    // the connection again.
                    var connectionState = _dbConnection.State;
                    if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    {
                        _dbConnection.Open();
                    }
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        bool localTransaction = false;
                        if (_dbTransaction == null)
                        {
                            // A named transaction is begun only when none is active, and
                            // localTransaction records that this method owns it.
                            _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.ReadCommitted, "InsertFeatureClass");
                            localTransaction = true;
                        }
                        cmd.Transaction = _dbTransaction;
                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        try
                        {
                            // Parameter names come from the same column-name fields as the column
                            // list, so the SQL and the SqlParameter objects always use matching
                            // names.
                            string paramName = ParameterName(_featureClassNameColumn);
                            string paramEditGroup = ParameterName(_featureClassEditingGroupColumn);
                            string paramSchema = ParameterName(_featureClassDataSourceSchemaColumn);
                            string paramTable = ParameterName(_featureClassDataSourceColumn);
                            string paramType = ParameterName(_featureClassDataSourceTypeColumn);
                            string paramId = ParameterName(_featureClassIdColumnColumn);
                            string paramGeometry = ParameterName(_featureClassGeometryColumnColumn);
                            string paramGeomType = ParameterName(_featureClassGeometryTypeColumn);
                            string paramSrs = ParameterName(_featureClassSpatialReferenceColumn);
                            // The column list and the VALUES list name the same nine fields in the
                            // same order, pairing each column with its parameter.
                            cmd.CommandText =
                                "INSERT INTO " + QualifyTableName(FeatureClassTableSchema, _featureClassTableName) +
                                " (" + QuoteIdentifier(_featureClassNameColumn) +
                                "," + QuoteIdentifier(_featureClassEditingGroupColumn) +
                                "," + QuoteIdentifier(_featureClassDataSourceSchemaColumn) +
                                "," + QuoteIdentifier(_featureClassDataSourceColumn) +
                                "," + QuoteIdentifier(_featureClassDataSourceTypeColumn) +
                                "," + QuoteIdentifier(_featureClassIdColumnColumn) +
                                "," + QuoteIdentifier(_featureClassGeometryColumnColumn) +
                                "," + QuoteIdentifier(_featureClassGeometryTypeColumn) +
                                "," + QuoteIdentifier(_featureClassSpatialReferenceColumn) +
                                ") VALUES " +
                                "(" + paramName +
                                "," + paramEditGroup +
                                "," + paramSchema +
                                "," + paramTable +
                                "," + paramType +
                                "," + paramId +
                                "," + paramGeometry +
                                "," + paramGeomType +
                                "," + paramSrs +
                                ")";
                            cmd.Parameters.Add(new SqlParameter(paramName, dbFClass.UnqualifiedName));
                            cmd.Parameters.Add(new SqlParameter(paramEditGroup, dbFClass.EditingGroup));
                            cmd.Parameters.Add(new SqlParameter(paramSchema, dbFClass.DataSourceSchema));
                            cmd.Parameters.Add(new SqlParameter(paramTable, dbFClass.DataSource));
                            // The data source type is stored as the text from
                            // ConvertDataSourceEnumToString, not as the enum number.
                            cmd.Parameters.Add(new SqlParameter(paramType, ConvertDataSourceEnumToString(dbFClass.DataSourceType)));
                            cmd.Parameters.Add(new SqlParameter(paramId, dbFClass.IdColumn));
                            cmd.Parameters.Add(new SqlParameter(paramGeometry, dbFClass.GeometryColumn));
                            cmd.Parameters.Add(new SqlParameter(paramGeomType, dbFClass.GeometryTypeString));
                            // Only the spatial reference's factory code is stored, not its full
                            // definition.
                            cmd.Parameters.Add(new SqlParameter(paramSrs, dbFClass.SpatialReference.FactoryCode));
                            cmd.ExecuteNonQuery();
                            // Runs after the catalogue insert, whose row it reads, and inside the same
                            // transaction.
                            InsertFeatureClassOgc(dbFClass);
                            // A caller's transaction is neither committed nor cleared here.
                            if (localTransaction)
                            {
                                _dbTransaction.Commit();
                                _dbTransaction = null;
                            }
                        }
                        catch
                        {
                            if (localTransaction && _dbTransaction != null)
                            {
                                // A failing rollback is ignored so that the original exception is
                                // the one rethrown.
                                try
                                {
                                    _dbTransaction.Rollback();
                                }
                                catch
                                {
                                }
                                _dbTransaction = null;
                            }
                            throw;
                        }
                        finally
                        {
                            // Closes only a connection that was closed at entry.
                            if (connectionState == ConnectionState.Closed && _dbConnection != null && _dbConnection.State != ConnectionState.Closed)
                            {
                                _dbConnection.Close();
                            }
                        }
                    }
                }
                else
                {
                    throw new System.Exception("No database connection");
                }
	        }
	        catch
	        {
                throw;
	        }
        }

        /// <summary>
        /// Deletes a feature class's catalogue row, offers to drop coded-value lookup tables used
        /// by no other feature class, and removes its OGC metadata, all in one transaction. Throws
        /// when there is no connection.
        /// </summary>
        internal override void DeleteFeatureClass(string dbFeatureClassName)
        {
        	try
	        {
                if (_dbConnection != null)
                {
                    var connectionState = _dbConnection.State;
                    bool localTransaction = false;
                    if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    {
                        _dbConnection.Open();
                    }
                    var table = new DataTable();
                    try
                    {
                        using (var cmd = _dbConnection.CreateCommand())
                        {
                            if (_dbTransaction == null)
                            {
                                _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                                localTransaction = true;
                            }
                            cmd.Transaction = _dbTransaction;
                            cmd.CommandTimeout = Settings.Default.CommandTimeout;
                            string paramFCName = ParameterName("dbFClassName");
                            // Picks the distinct lookup tables, already quoted with QUOTENAME,
                            // that this feature class's coded-value domains use and that no domain
                            // of another feature class shares. If lookup A serves FC1 and FC2 and
                            // lookup B serves only FC1, deleting FC1 lists only B.
                            cmd.CommandText =
                                "SELECT DISTINCT QUOTENAME(d.lutschema) + '.' + QUOTENAME(d.lutname) AS del_lut" +
                                " FROM " + QualifyTableName(DomainsTableSchema, _domainsTableName) +
                                " d WHERE LOWER(d." + DomainTypeColumn + ") LIKE '%coded%' AND NOT EXISTS (SELECT d2." + QuoteIdentifier(_domainFeatureClassNameColumn) +
                                " FROM " + QualifyTableName(DomainsTableSchema, _domainsTableName) + " d2 WHERE d2." + QuoteIdentifier(_lutSchemaColumn) + " = d." + QuoteIdentifier(_lutSchemaColumn) +
                                " AND d2." + QuoteIdentifier(_lutNameColumn) + " = d." + QuoteIdentifier(_lutNameColumn) +
                                " AND d2." + QuoteIdentifier(_domainFeatureClassNameColumn) + " <> d." + QuoteIdentifier(_domainFeatureClassNameColumn) +
                                ") AND d." + QuoteIdentifier(_domainFeatureClassNameColumn) + " = " + paramFCName;
                            cmd.Parameters.Add(new SqlParameter(paramFCName, dbFeatureClassName));
                            // The list of candidate lookup tables is read before anything is
                            // deleted.
                            var adp = new SqlDataAdapter(cmd);
                            adp.Fill(table);
                            adp.Dispose();

                            string ogcCatalogName;
                            string ogcSchemaName;
                            string ogcTableName;
                            // The OGC key is fetched before the catalogue row is deleted, and used
                            // after the lookup tables are handled.
                            GetFeatureClassOgcKey(dbFeatureClassName, out ogcCatalogName, out ogcSchemaName, out ogcTableName);

                            // The command is reused, and the feature-class name parameter stays
                            // attached, so the DELETE uses the same value as the SELECT.
                            cmd.Transaction = _dbTransaction;
                            cmd.CommandTimeout = Settings.Default.CommandTimeout;
                            cmd.CommandText = "DELETE FROM " + QualifyTableName(FeatureClassTableSchema, _featureClassTableName) +
                                " WHERE " + QuoteIdentifier(_featureClassNameColumn) + " = " + paramFCName;
                            cmd.ExecuteNonQuery();

                            //Delete any table that used to be used only by this feature class
                            foreach (var row in table.Rows.Cast<DataRow>())
                            {
                                string lookupTableNameQualified = row[0].ToString();
                                // The user is asked about each table in turn, and No is the
                                // default. A drop runs inside the transaction, so SQL Server
                                // undoes it if a later step fails and the transaction is rolled
                                // back.
                                if (MessageBox.Show("The lookup table " + lookupTableNameQualified + " appears to be no longer in use by any feature class.\nWould you like to drop this table?",
                                    Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                                {
                                    // The name comes from QUOTENAME in the query above, so it is
                                    // already quoted.
                                    cmd.CommandText = "DROP TABLE " + lookupTableNameQualified;
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            table.Dispose();

                            // OGC metadata is removed under the current database name and the key
                            // read earlier.
                            DeleteFeatureClassOgc(_dbConnection.Database, ogcCatalogName, ogcSchemaName, ogcTableName);

                            if (localTransaction && _dbTransaction != null)
                            {
                                _dbTransaction.Commit();
                                _dbTransaction = null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // With its own transaction, the method rolls back and rethrows the
                        // original exception. With a caller's transaction, it throws a new
                        // Exception that carries only the message and leaves the transaction for
                        // the caller to end.
                        if (localTransaction)
                        {
                            try
                            {
                                _dbTransaction.Rollback();
                            }
                            catch
                            {
                            }
                            _dbTransaction = null;
                            throw;
                        }
                        throw new Exception(ex.Message); 
                    }
                    finally
                    {
                        if (connectionState == ConnectionState.Closed && _dbConnection != null && _dbConnection.State != ConnectionState.Closed)
                        {
                            _dbConnection.Close();
                        }
                    }
                }
                else
                {
                    throw new System.Exception("No database connection");
                }
	        }
	        catch
	        {
                throw;
	        }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.Geodatabase;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    internal abstract partial class DbMssql : DbBaseClass
    {
        /// <summary>
        /// Splits a type such as "nvarchar(max)" or "nvarchar (4000)" into its name and, in the group
        /// "length", what stands between the brackets.
        /// </summary>
        private static readonly Regex _textFieldTypeSplitRegex = new Regex(@"\s*\((?<length>[^)]*)\)", RegexOptions.Compiled);

        /// <summary>
        /// Splits a view statement into an optional CREATE or ALTER VIEW header, with the groups
        /// "schema", "name", "columns" and "attributes", and the select statement in the group
        /// "select". A plain SELECT leaves the header groups empty.
        /// </summary>
        private static readonly Regex _viewDefinitionRegex = new Regex(
            @"\A\s*(?:(?:CREATE|ALTER)\s+VIEW\s+(?:(?<schema>\[[^\]]*\]|[^\s.\[(]+)\.)?(?<name>\[[^\]]*\]|[^\s.\[(]+)\s*(?<columns>\([^)]*\))?\s*(?<attributes>WITH\s+\w+(?:\s*,\s*\w+)*)?\s*(?<=[\s\])])AS\s+)?(?<select>[\s\S]+)\z",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The OGC metadata table, kept in OgcMetadataTableSchema while the MaintainOgcMetadata
        /// setting is on.
        /// </summary>
        private readonly string _ogcMetadataTable = "geometry_columns";

        #region Server

        /// <summary>
        /// Reads the server's version once, from the open connection, and with it whether the server
        /// is SQL Azure (engine edition 5). Without an open connection nothing is read, and the
        /// version known so far is returned.
        /// </summary>
        private MssqlVersion DatabaseVersion()
        {
            if (_databaseVersion == MssqlVersion.UnknownVersion && _dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
            {
                // ServerVersion reads "10.50.1600", so the part before the first dot is the major
                // version.
                int major = Convert.ToInt32(_dbConnection.ServerVersion.Split('.')[0], CultureInfo.InvariantCulture);
                _isAzure = false;
                // SQL Server 7 has no SERVERPROPERTY, and was never offered on Azure.
                if (major > (int)MssqlVersion.Mssql7)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }
                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        cmd.CommandText = "SELECT CONVERT(int, SERVERPROPERTY('EngineEdition'))";
                        _isAzure = Convert.ToInt32(cmd.ExecuteScalar()) == 5;
                    }
                }
                _databaseVersion = major >= (int)MssqlVersion.SQLServer2012 ? MssqlVersion.SQLServer2012 : (MssqlVersion)major;
            }
            return _databaseVersion;
        }

        /// <summary>
        /// The default schema of the connection's user. A connection that was closed is closed
        /// again.
        /// </summary>
        protected override string ReadUserDefaultSchema()
        {
            ConnectionState priorState = _dbConnection.State;
            try
            {
                if ((priorState & ConnectionState.Open) != ConnectionState.Open)
                {
                    _dbConnection.Open();
                }
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    cmd.CommandText = "SELECT SCHEMA_NAME()";
                    return cmd.ExecuteScalar() as string;
                }
            }
            finally
            {
                if (priorState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                {
                    _dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// The geometry type came with SQL Server 2008; older servers store shapes as WKB, the
        /// non-spatial way.
        /// </summary>
        internal override DatabaseType DatabaseType()
        {
            return DatabaseVersion() >= MssqlVersion.SQLServer2008 ? Seldanix.GISquirrel.DatabaseType.MssqlSpatial : Seldanix.GISquirrel.DatabaseType.MssqlNonSpatial;
        }

        /// <summary>
        /// Turns IDENTITY_INSERT on or off for a table, given by its quoted, qualified name. The
        /// setting holds for the connection's session until it is turned off again.
        /// </summary>
        private void SetIdentityInsert(string tableName, bool value)
        {
            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                if (_dbTransaction != null)
                {
                    cmd.Transaction = _dbTransaction;
                }
                cmd.CommandTimeout = Settings.Default.CommandTimeout;
                cmd.CommandText = string.Format("SET IDENTITY_INSERT {0} {1}", tableName, value ? "ON" : "OFF");
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The quoted name of the delete trigger of the domains table, in the domains table's schema,
        /// e.g. [dbo].[tr_dbo_arcsquirreldomains_del].
        /// </summary>
        private string DomainsTableTriggerName()
        {
            return QualifyTableName(DomainsTableSchema, "tr_" + DomainsTableSchema + "_" + DomainsTableName + "_del", true);
        }

        /// <summary>
        /// The data source type as stored in the metadata table, e.g. "Table".
        /// </summary>
        private static string ConvertDataSourceEnumToString(DbFeatureClass.DataSourceTypeEnum dataSourceType)
        {
            return EsriEnumValueToName(dataSourceType);
        }

        #endregion

        #region Metadata table

        /// <summary>
        /// The number of metadata rows registered under the feature class's name, so 0 or 1.
        /// </summary>
        internal override int CountFeatureClass(DbFeatureClass dbFClass)
        {
            ConnectionState priorState = _dbConnection.State;
            try
            {
                if ((priorState & ConnectionState.Open) != ConnectionState.Open)
                {
                    _dbConnection.Open();
                }
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    string paramName = ParameterName(_featureClassNameColumn);
                    cmd.CommandText = "SELECT COUNT(*) FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) +
                                      " WHERE " + QuoteIdentifier(_featureClassNameColumn) + " = " + paramName;
                    cmd.Parameters.Add(new SqlParameter(paramName, dbFClass.UnqualifiedName));
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            finally
            {
                if (priorState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                {
                    _dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Rewrites the metadata row registered as originalName, under the feature class's current
        /// name; the domains table follows a new name through its cascading key. The feature class's
        /// OGC row is replaced in the same transaction.
        /// </summary>
        internal override void UpdateFeatureClass(DbFeatureClass dbFClass, string originalName)
        {
            if (_dbConnection == null)
            {
                throw new Exception("No database connection");
            }
            ConnectionState connectionState = _dbConnection.State;
            if ((connectionState & ConnectionState.Open) != ConnectionState.Open)
            {
                _dbConnection.Open();
            }
            bool localTransaction = _dbTransaction == null;
            if (localTransaction)
            {
                _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.ReadCommitted, "UpdateFeatureClass");
            }
            try
            {
                string ogcCatalogName, ogcSchemaName, ogcTableName;
                GetFeatureClassOgcKey(originalName, out ogcCatalogName, out ogcSchemaName, out ogcTableName);

                string[] columns = { _featureClassNameColumn, _featureClassEditingGroupColumn, _featureClassDataSourceSchemaColumn, _featureClassDataSourceColumn,
                                     _featureClassDataSourceTypeColumn, _featureClassIdColumnColumn, _featureClassGeometryColumnColumn,
                                     _featureClassGeometryTypeColumn, _featureClassSpatialReferenceColumn };
                object[] values = { dbFClass.UnqualifiedName, dbFClass.EditingGroup, dbFClass.DataSourceSchema, dbFClass.DataSource,
                                    ConvertDataSourceEnumToString(dbFClass.DataSourceType), dbFClass.IdColumn, dbFClass.GeometryColumn,
                                    dbFClass.GeometryTypeString, dbFClass.SpatialReference.FactoryCode };
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    cmd.Transaction = _dbTransaction;
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    string paramOriginalName = ParameterName("originalName");
                    cmd.CommandText = "UPDATE " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) +
                                      " SET " + string.Join(",", columns.Select(c => QuoteIdentifier(c) + " = " + ParameterName(c))) +
                                      " WHERE " + QuoteIdentifier(_featureClassNameColumn) + " = " + paramOriginalName;
                    for (int i = 0; i < columns.Length; i++)
                    {
                        cmd.Parameters.Add(CreateParameter(columns[i], values[i]));
                    }
                    cmd.Parameters.Add(new SqlParameter(paramOriginalName, originalName));
                    cmd.ExecuteNonQuery();
                }

                DeleteFeatureClassOgc(_dbConnection.Database, ogcCatalogName, ogcSchemaName, ogcTableName);
                InsertFeatureClassOgc(dbFClass);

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
                if (connectionState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                {
                    _dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// All rows of the metadata table, ordered by feature class name.
        /// </summary>
        internal override DbFeatureClassDataSet.DbFeatureClassDataTable GetFeatureClassTable()
        {
            var table = new DbFeatureClassDataSet.DbFeatureClassDataTable();
            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                if (_dbTransaction != null)
                {
                    cmd.Transaction = _dbTransaction;
                }
                cmd.CommandTimeout = Settings.Default.CommandTimeout;
                string[] columns = { _featureClassEditingGroupColumn, _featureClassDataSourceSchemaColumn, _featureClassDataSourceColumn,
                                     _featureClassDataSourceTypeColumn, _featureClassIdColumnColumn, _featureClassGeometryColumnColumn,
                                     _featureClassGeometryTypeColumn, _featureClassSpatialReferenceColumn, _featureClassMetadataColumn };
                // The table keys on Name; the other columns match its columns whatever their case.
                cmd.CommandText = "SELECT " + QuoteIdentifier(_featureClassNameColumn) + " AS [Name]," + string.Join(",", columns.Select(QuoteIdentifier)) +
                                  " FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) +
                                  " ORDER BY " + QuoteIdentifier(_featureClassNameColumn);
                // The adapter opens and closes a closed connection by itself.
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    da.Fill(table);
                }
            }
            return table;
        }

        /// <summary>
        /// Registers the feature classes of the metadata table, this one among them, in the OGC
        /// metadata table, or brings their rows up to date, when the MaintainOgcMetadata setting is
        /// on and the table exists. Runs in the caller's transaction.
        /// </summary>
        private void InsertFeatureClassOgc(DbFeatureClass dbFClass)
        {
            if (Settings.Default.MaintainOgcMetadata && ObjectExistsTransaction(ObjectTypes.Table, OgcMetadataTableSchema, _ogcMetadataTable))
            {
                SynchronizeFeatureClassesOgc();
            }
        }

        /// <summary>
        /// Reads the catalog, schema and table under which the feature class is kept in the OGC
        /// metadata table. All three stay null when the metadata table has no row of that name.
        /// </summary>
        private void GetFeatureClassOgcKey(string dbFeatureClassName, out string ogcCatalogName, out string ogcSchemaName, out string ogcTableName)
        {
            ogcCatalogName = ogcSchemaName = ogcTableName = null;
            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                if (_dbTransaction != null)
                {
                    cmd.Transaction = _dbTransaction;
                }
                cmd.CommandTimeout = Settings.Default.CommandTimeout;
                string paramName = ParameterName(_featureClassNameColumn);
                cmd.CommandText = "SELECT DB_NAME()," + QuoteIdentifier(_featureClassDataSourceSchemaColumn) + "," + QuoteIdentifier(_featureClassDataSourceColumn) +
                                  " FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) +
                                  " WHERE " + QuoteIdentifier(_featureClassNameColumn) + " = " + paramName;
                cmd.Parameters.Add(new SqlParameter(paramName, dbFeatureClassName));
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        ogcCatalogName = rdr.GetString(0);
                        ogcSchemaName = rdr.GetString(1);
                        ogcTableName = rdr.GetString(2);
                    }
                }
            }
        }

        /// <summary>
        /// Removes a table's rows from the OGC metadata table of database db, when the
        /// MaintainOgcMetadata setting is on, the table exists and a key was found. Runs in the
        /// caller's transaction.
        /// </summary>
        private void DeleteFeatureClassOgc(string db, string ogcCatalogName, string ogcSchemaName, string ogcTableName)
        {
            if (!Settings.Default.MaintainOgcMetadata || ogcTableName == null || !ObjectExistsTransaction(ObjectTypes.Table, OgcMetadataTableSchema, _ogcMetadataTable))
            {
                return;
            }
            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                if (_dbTransaction != null)
                {
                    cmd.Transaction = _dbTransaction;
                }
                cmd.CommandTimeout = Settings.Default.CommandTimeout;
                cmd.CommandText = "DELETE FROM " + QuoteIdentifier(db) + SchemaSeparator + QualifyTableName(OgcMetadataTableSchema, _ogcMetadataTable, true) +
                                  " WHERE " + QuoteIdentifier("f_table_catalog") + " = " + ParameterName("f_table_catalog") +
                                  " AND " + QuoteIdentifier("f_table_schema") + " = " + ParameterName("f_table_schema") +
                                  " AND " + QuoteIdentifier("f_table_name") + " = " + ParameterName("f_table_name");
                cmd.Parameters.Add(new SqlParameter(ParameterName("f_table_catalog"), ogcCatalogName));
                cmd.Parameters.Add(new SqlParameter(ParameterName("f_table_schema"), ogcSchemaName));
                cmd.Parameters.Add(new SqlParameter(ParameterName("f_table_name"), ogcTableName));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The names of the registered feature classes whose table or view exists.
        /// </summary>
        internal override List<string> DatasetNames()
        {
            var layerNames = new List<string>();

            if (_dbConnection != null)
            {
                ConnectionState priorState = _dbConnection.State;
                try
                {
                    if ((priorState & ConnectionState.Open) != ConnectionState.Open)
                    {
                        _dbConnection.Open();
                    }
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }
                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        cmd.CommandText = "SELECT m." + QuoteIdentifier(_featureClassNameColumn) +
                                          " FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) + " m" +
                                          " INNER JOIN [INFORMATION_SCHEMA].[TABLES] t ON m." + QuoteIdentifier(_featureClassDataSourceSchemaColumn) + " = t.[TABLE_SCHEMA]" +
                                          " AND m." + QuoteIdentifier(_featureClassDataSourceColumn) + " = t.[TABLE_NAME]";
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                layerNames.Add(rdr.GetString(0));
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    if (priorState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                    {
                        _dbConnection.Close();
                    }
                }
            }

            return layerNames;
        }

        /// <summary>
        /// Reads a feature class's metadata row and its lookup table; null when no row has that
        /// name. With the connection closed, an empty feature class comes back.
        /// </summary>
        internal override DbFeatureClass DatasetDetails(string dbFeatureClassName)
        {
            var dbFClass = new DbFeatureClass(_connectionFile);

            if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
            {
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;

                    string spatialIndex = "spatialindex";
                    string fClassNameParam = ParameterName(_featureClassNameColumn);
                    // Only geometry columns have spatial indexes; ReadData names the index in its
                    // table hint.
                    string spatialIndexSql = _connectionFile.DatabaseType == Seldanix.GISquirrel.DatabaseType.MssqlSpatial
                        ? "(SELECT TOP 1 i.[name] FROM [sys].[spatial_indexes] i INNER JOIN [sys].[index_columns] ic ON i.[object_id] = ic.[object_id] AND i.[index_id] = ic.[index_id]" +
                          " INNER JOIN [sys].[columns] c ON ic.[object_id] = c.[object_id] AND ic.[column_id] = c.[column_id]" +
                          " WHERE i.[object_id] = OBJECT_ID(QUOTENAME(m." + QuoteIdentifier(_featureClassDataSourceSchemaColumn) + ") + '.' + QUOTENAME(m." + QuoteIdentifier(_featureClassDataSourceColumn) + "))" +
                          " AND c.[name] = m." + QuoteIdentifier(_featureClassGeometryColumnColumn) + ")"
                        : "NULL";
                    cmd.CommandText = "SELECT m.*," + spatialIndexSql + " AS " + QuoteIdentifier(spatialIndex) +
                                      " FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) + " m" +
                                      " WHERE m." + QuoteIdentifier(_featureClassNameColumn) + " = " + fClassNameParam;

                    dbFClass.Name = dbFeatureClassName;
                    cmd.Parameters.Add(new SqlParameter(fClassNameParam, dbFClass.UnqualifiedName));
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            dbFClass.DataSourceSchema = dr[_featureClassDataSourceSchemaColumn].ToString();
                            dbFClass.Name = dbFeatureClassName;
                            dbFClass.EditingGroup = dr[_featureClassEditingGroupColumn].ToString();
                            dbFClass.DataSource = dr[_featureClassDataSourceColumn].ToString();
                            dbFClass.DataSourceType = ConvertDataSourceTypeToDataSourceEnum(dr[_featureClassDataSourceTypeColumn].ToString());
                            dbFClass.IdColumn = dr[_featureClassIdColumnColumn].ToString();
                            dbFClass.GeometryColumn = dr[_featureClassGeometryColumnColumn].ToString();
                            dbFClass.GeometryType = ConvertStringToEsriGeometryType(dr[_featureClassGeometryTypeColumn].ToString());
                            dbFClass.SpatialIndexName = dr[spatialIndex].ToString();
                            dbFClass.SpatialReference = ConvertSridToSpatialReference(Convert.ToInt32(dr[_featureClassSpatialReferenceColumn]));
                        }
                        else
                        {
                            dbFClass = null;
                        }
                    }

                    if (dbFClass != null && ObjectExistsTransaction(ObjectTypes.Both, DomainsTableSchema, DomainsTableName))
                    {
                        cmd.CommandText = "SELECT " + QuoteIdentifier(_lutSchemaColumn) + "," + QuoteIdentifier(_lutNameColumn) +
                                          " FROM " + QualifyTableName(DomainsTableSchema, DomainsTableName) +
                                          " WHERE " + QuoteIdentifier(_domainFeatureClassNameColumn) + " = " + fClassNameParam;
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                if (!dr.IsDBNull(0))
                                {
                                    dbFClass.LutSchema = dr.GetString(0);
                                }
                                if (!dr.IsDBNull(1))
                                {
                                    dbFClass.LutName = dr.GetString(1);
                                }
                            }
                        }
                    }
                }
            }

            return dbFClass;
        }

        #endregion

        #region Schemas, tables, columns and indexes

        /// <summary>
        /// The schemas of the database, in the column SCHEMA_NAME; null when the connection is closed
        /// or the query fails.
        /// </summary>
        internal override DataTable GetSchemas()
        {
            try
            {
                if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }
                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        // Before SQL Server 2005 objects belong to users, so the users stand for the
                        // schemas. Later the fixed role schemas (ids from 16384) and the system
                        // schemas are left out.
                        cmd.CommandText = DatabaseVersion() < MssqlVersion.SQLServer2005
                            ? "SELECT [name] AS [SCHEMA_NAME] FROM [dbo].[sysusers] WHERE [issqlrole] = 0 AND [isapprole] = 0 AND [hasdbaccess] = 1"
                            : "SELECT [name] AS [SCHEMA_NAME] FROM [sys].[schemas] WHERE [schema_id] < 16384 AND [name] NOT IN ('sys','INFORMATION_SCHEMA')";
                        using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                        {
                            var dt = new DataTable("Schemas") { CaseSensitive = true };
                            dt.Columns.Add(new DataColumn("SCHEMA_NAME", typeof(string)));
                            dt.PrimaryKey = new[] { dt.Columns[0] };
                            da.Fill(dt);
                            return dt;
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The tables and views of a schema that have a column of the geometry type, in the column
        /// TABLE_NAME; null when the connection is closed or the query fails.
        /// </summary>
        internal override DataTable GetTables(string schemaName)
        {
            try
            {
                if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }
                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        string schemaNameParam = ParameterName("schemaName");
                        string geometryTypeParam = ParameterName("geometryType");
                        cmd.CommandText = "SELECT DISTINCT [TABLE_NAME] FROM [INFORMATION_SCHEMA].[COLUMNS]" +
                                          " WHERE [TABLE_SCHEMA] = " + schemaNameParam + " AND [DATA_TYPE] = " + geometryTypeParam;
                        cmd.Parameters.Add(new SqlParameter(schemaNameParam, schemaName));
                        cmd.Parameters.Add(new SqlParameter(geometryTypeParam, GeometryFieldType));
                        using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                        {
                            var dt = new DataTable("Tables") { CaseSensitive = true };
                            dt.Columns.Add(new DataColumn("TABLE_NAME", typeof(string)));
                            dt.PrimaryKey = new[] { dt.Columns[0] };
                            da.Fill(dt);
                            return dt;
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The columns of a table or view: COLUMN_NAME, DATA_TYPE, INDEX_TYPE (1 for a one-column
        /// primary key, 2 for a one-column unique key, 3 for none; a view column takes the key of the
        /// base table column it shows) and SPECIAL_COLUMN ('Id' for a not null integer column,
        /// 'geometry' for a column of the geometry type). Empty when the connection is closed or the
        /// query fails.
        /// </summary>
        internal override DataTable GetColumns(string schemaName, string tableName)
        {
            var dt = new DataTable("Columns") { CaseSensitive = true };
            dt.Columns.Add(new DataColumn("COLUMN_NAME", typeof(string)));
            dt.Columns.Add(new DataColumn("DATA_TYPE", typeof(string)));
            dt.Columns.Add(new DataColumn("INDEX_TYPE", typeof(int)));
            dt.Columns.Add(new DataColumn("SPECIAL_COLUMN", typeof(string)));
            dt.PrimaryKey = new[] { dt.Columns[0] };

            try
            {
                if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }
                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        string schemaNameParam = ParameterName("schemaName");
                        string objectNameParam = ParameterName("objectName");
                        string geometryTypeParam = ParameterName("geometryType");
                        cmd.CommandText =
                            "SELECT c.[COLUMN_NAME],c.[DATA_TYPE]," +
                            "ISNULL((SELECT MIN(CASE tc.[CONSTRAINT_TYPE] WHEN 'PRIMARY KEY' THEN 1 ELSE 2 END)" +
                            " FROM [INFORMATION_SCHEMA].[TABLE_CONSTRAINTS] tc" +
                            " INNER JOIN [INFORMATION_SCHEMA].[KEY_COLUMN_USAGE] k ON tc.[CONSTRAINT_SCHEMA] = k.[CONSTRAINT_SCHEMA] AND tc.[CONSTRAINT_NAME] = k.[CONSTRAINT_NAME]" +
                            " WHERE tc.[CONSTRAINT_TYPE] IN ('PRIMARY KEY','UNIQUE')" +
                            " AND (SELECT COUNT(*) FROM [INFORMATION_SCHEMA].[KEY_COLUMN_USAGE] k2 WHERE k2.[CONSTRAINT_SCHEMA] = k.[CONSTRAINT_SCHEMA] AND k2.[CONSTRAINT_NAME] = k.[CONSTRAINT_NAME]) = 1" +
                            " AND ((k.[TABLE_SCHEMA] = c.[TABLE_SCHEMA] AND k.[TABLE_NAME] = c.[TABLE_NAME] AND k.[COLUMN_NAME] = c.[COLUMN_NAME])" +
                            " OR EXISTS (SELECT * FROM [INFORMATION_SCHEMA].[VIEW_COLUMN_USAGE] v WHERE v.[VIEW_SCHEMA] = c.[TABLE_SCHEMA] AND v.[VIEW_NAME] = c.[TABLE_NAME]" +
                            " AND v.[COLUMN_NAME] = c.[COLUMN_NAME] AND v.[TABLE_SCHEMA] = k.[TABLE_SCHEMA] AND v.[TABLE_NAME] = k.[TABLE_NAME] AND v.[COLUMN_NAME] = k.[COLUMN_NAME]))),3) AS [INDEX_TYPE]," +
                            "CASE WHEN c.[DATA_TYPE] IN ('smallint','int') AND c.[IS_NULLABLE] = 'NO' THEN 'Id' WHEN c.[DATA_TYPE] = " + geometryTypeParam + " THEN 'geometry' END AS [SPECIAL_COLUMN]" +
                            " FROM [INFORMATION_SCHEMA].[COLUMNS] c WHERE c.[TABLE_SCHEMA] = " + schemaNameParam + " AND c.[TABLE_NAME] = " + objectNameParam +
                            " ORDER BY c.[ORDINAL_POSITION]";
                        cmd.Parameters.Add(new SqlParameter(schemaNameParam, schemaName));
                        cmd.Parameters.Add(new SqlParameter(objectNameParam, tableName));
                        cmd.Parameters.Add(new SqlParameter(geometryTypeParam, GeometryFieldType));
                        using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(dt);
                        }
                    }
                }
            }
            catch { }

            return dt;
        }

        /// <summary>
        /// The indexes of a table by name, each with whether it is unique and its key columns in key
        /// order. Empty when the query fails.
        /// </summary>
        internal override Dictionary<string, KeyValuePair<bool, string[]>> GetIndexes(string schemaName, string tableName)
        {
            var indexDict = new Dictionary<string, KeyValuePair<bool, string[]>>();
            ConnectionState priorState = _dbConnection.State;
            try
            {
                if ((priorState & ConnectionState.Open) != ConnectionState.Open)
                {
                    _dbConnection.Open();
                }
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    string schemaNameParam = ParameterName("schemaName");
                    string tableNameParam = ParameterName("tableName");
                    string objectId = "OBJECT_ID(QUOTENAME(" + schemaNameParam + ") + '.' + QUOTENAME(" + tableNameParam + "))";
                    // SQL Server 2000 keeps indexes and statistics together in sysindexes.
                    cmd.CommandText = DatabaseVersion() < MssqlVersion.SQLServer2005
                        ? "SELECT i.[name],c.[name],CONVERT(bit, INDEXPROPERTY(i.[id], i.[name], 'IsUnique')) FROM [dbo].[sysindexes] i" +
                          " INNER JOIN [dbo].[sysindexkeys] ik ON i.[id] = ik.[id] AND i.[indid] = ik.[indid]" +
                          " INNER JOIN [dbo].[syscolumns] c ON ik.[id] = c.[id] AND ik.[colid] = c.[colid]" +
                          " WHERE i.[id] = " + objectId + " AND i.[indid] BETWEEN 1 AND 254 AND INDEXPROPERTY(i.[id], i.[name], 'IsStatistics') = 0" +
                          " AND INDEXPROPERTY(i.[id], i.[name], 'IsAutoStatistics') = 0 AND INDEXPROPERTY(i.[id], i.[name], 'IsHypothetical') = 0" +
                          " ORDER BY i.[name], ik.[keyno]"
                        : "SELECT i.[name],c.[name],i.[is_unique] FROM [sys].[indexes] i" +
                          " INNER JOIN [sys].[index_columns] ic ON i.[object_id] = ic.[object_id] AND i.[index_id] = ic.[index_id]" +
                          " INNER JOIN [sys].[columns] c ON ic.[object_id] = c.[object_id] AND ic.[column_id] = c.[column_id]" +
                          " WHERE i.[object_id] = " + objectId + " AND ic.[is_included_column] = 0" +
                          " ORDER BY i.[name], ic.[key_ordinal]";
                    cmd.Parameters.Add(new SqlParameter(schemaNameParam, schemaName));
                    cmd.Parameters.Add(new SqlParameter(tableNameParam, tableName));
                    var rows = new List<Tuple<string, string, bool>>();
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            rows.Add(Tuple.Create(rdr.GetString(0), rdr.GetString(1), rdr.GetBoolean(2)));
                        }
                    }
                    indexDict = rows.GroupBy(r => r.Item1)
                        .ToDictionary(g => g.Key, g => new KeyValuePair<bool, string[]>(g.First().Item3, g.Select(r => r.Item2).ToArray()));
                }
            }
            catch { }
            finally
            {
                if (priorState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                {
                    _dbConnection.Close();
                }
            }

            return indexDict;
        }

        #endregion

        #region Views

        /// <summary>
        /// The stored definition of a view. A closed connection, a missing name or any error gives an
        /// empty string.
        /// </summary>
        internal override string GetViewDefinition(string viewSchema, string viewName)
        {
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open || string.IsNullOrEmpty(viewName))
                {
                    return string.Empty;
                }
                if (string.IsNullOrEmpty(viewSchema))
                {
                    viewSchema = _userDefaultSchema;
                }
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    string schemaParam = ParameterName("viewSchema");
                    string nameParam = ParameterName("viewName");
                    cmd.CommandText = "SELECT OBJECT_DEFINITION(OBJECT_ID(QUOTENAME(" + schemaParam + ") + '.' + QUOTENAME(" + nameParam + ")))";
                    cmd.Parameters.Add(new SqlParameter(schemaParam, UnquoteIdentifier(viewSchema)));
                    cmd.Parameters.Add(new SqlParameter(nameParam, UnquoteIdentifier(viewName)));
                    object r = cmd.ExecuteScalar();
                    return (r is DBNull || r == null) ? string.Empty : r.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Creates the view viewSchema.viewName from a SELECT or a CREATE/ALTER VIEW statement, keeping
        /// the statement's column list and attributes, and its schema when viewSchema is empty. An
        /// existing view of that name is altered, so it is replaced; CREATE VIEW and ALTER VIEW stand
        /// alone in their batch. An empty string means the view was created; outside a transaction
        /// the error message is returned, inside one it is thrown so the caller can roll back.
        /// </summary>
        internal override string CreateView(string sql, string viewSchema, string viewName)
        {
            if (_dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
            {
                return "No database connection";
            }
            if (string.IsNullOrEmpty(sql))
            {
                return "No SQL supplied";
            }
            if (string.IsNullOrEmpty(viewName))
            {
                return "No view name supplied";
            }
            try
            {
                Match m = _viewDefinitionRegex.Match(sql);
                if (string.IsNullOrEmpty(viewSchema))
                {
                    viewSchema = m.Groups["schema"].Success ? UnquoteIdentifier(m.Groups["schema"].Value) : _userDefaultSchema;
                }
                bool exists = ObjectExistsTransaction(ObjectTypes.View, UnquoteIdentifier(viewSchema), UnquoteIdentifier(viewName));
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    cmd.CommandText = (exists ? "ALTER" : "CREATE") + " VIEW " + QualifyTableName(viewSchema, viewName, true) + " " + m.Groups["columns"].Value +
                                      " " + m.Groups["attributes"].Value + " AS" + Environment.NewLine + m.Groups["select"].Value;
                    cmd.ExecuteNonQuery();
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                if (_dbTransaction != null)
                {
                    throw new Exception(e.Message);
                }
                return e.Message;
            }
        }

        /// <summary>
        /// Checks a view statement against the server: a test view made from it in the user's
        /// default schema must show an integer key column and a geometry column, and is dropped
        /// again. A transaction begun here is rolled back in any case. An empty string means the
        /// statement passed; inside the caller's transaction an error is thrown instead.
        /// </summary>
        internal override string VerifySyntax(string sql)
        {
            if (_dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
            {
                return "No database connection";
            }
            bool startedTransaction = _dbTransaction == null;
            string msgStr = string.Empty;
            try
            {
                if (startedTransaction)
                {
                    _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable, "VerifySyntax");
                }
                string viewName = string.Format("arcsql_temp_{0}", new Random().Next());
                msgStr = CreateView(sql, _userDefaultSchema, viewName);
                if (string.IsNullOrEmpty(msgStr))
                {
                    DataTable columns = GetColumns(_userDefaultSchema, viewName);
                    if (columns.Select("SPECIAL_COLUMN = 'Id'").Length == 0)
                    {
                        throw new Exception("View has no Integer key column.");
                    }
                    if (columns.Select("SPECIAL_COLUMN = 'geometry'").Length == 0)
                    {
                        throw new Exception("View has no geometry column.");
                    }
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        cmd.Transaction = _dbTransaction;
                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        cmd.CommandText = "DROP VIEW " + QualifyTableName(_userDefaultSchema, viewName, true);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                msgStr = e.Message;
                if (!startedTransaction)
                {
                    throw;
                }
            }
            finally
            {
                if (startedTransaction && _dbTransaction != null)
                {
                    try
                    {
                        _dbTransaction.Rollback();
                    }
                    catch
                    {
                    }
                    _dbTransaction = null;
                }
            }
            return msgStr;
        }

        /// <summary>
        /// The tables and views a view reads directly. An empty list when there is no connection or
        /// an error occurs. A connection opened here is closed again.
        /// </summary>
        protected override List<TableInfo> GetViewTables(DbFeatureClass dbFClass, ref IDbCommand cmd)
        {
            var ti = new List<TableInfo>();

            if (_dbConnection != null)
            {
                if (cmd == null)
                {
                    cmd = _dbConnection.CreateCommand();
                }
                ConnectionState priorState = cmd.Connection.State;
                try
                {
                    if ((priorState & ConnectionState.Open) != ConnectionState.Open)
                    {
                        cmd.Connection.Open();
                    }
                    if (_dbTransaction != null && cmd.Transaction == null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    cmd.Parameters.Clear();
                    cmd.CommandText = "SELECT [TABLE_CATALOG],[TABLE_SCHEMA],[TABLE_NAME] FROM [INFORMATION_SCHEMA].[VIEW_TABLE_USAGE]" +
                                      " WHERE [VIEW_SCHEMA] = " + ParameterName("viewSchema") + " AND [VIEW_NAME] = " + ParameterName("viewName");
                    cmd.Parameters.Add(CreateParameter("viewSchema", UnquoteIdentifier(dbFClass.DataSourceSchema)));
                    cmd.Parameters.Add(CreateParameter("viewName", UnquoteIdentifier(dbFClass.DataSource)));
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            ti.Add(new TableInfo
                            {
                                TableCatalog = rdr.GetString(0),
                                TableSchema = rdr.GetString(1),
                                TableName = rdr.GetString(2)
                            });
                        }
                    }
                }
                catch
                {
                    ti.Clear();
                }
                finally
                {
                    if (priorState != ConnectionState.Open && cmd.Connection.State == ConnectionState.Open)
                    {
                        try { cmd.Connection.Close(); }
                        catch { }
                    }
                }
            }

            return ti;
        }

        /// <summary>
        /// The base tables, with their geometry columns, behind the geometry columns of a view;
        /// views built on views are followed level by level. Errors are swallowed and the tables
        /// found so far are returned. A connection opened here is closed again.
        /// </summary>
        protected override List<TableInfo> GetViewSpatialTables(DbFeatureClass dbFClass, ref IDbCommand cmd)
        {
            var spatialTables = new List<TableInfo>();

            if (_dbConnection != null)
            {
                if (cmd == null)
                {
                    cmd = _dbConnection.CreateCommand();
                }
                ConnectionState priorState = cmd.Connection.State;
                try
                {
                    if ((priorState & ConnectionState.Open) != ConnectionState.Open)
                    {
                        cmd.Connection.Open();
                    }
                    if (_dbTransaction != null && cmd.Transaction == null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    // A view's own geometry columns have the geometry type as well, so the same test
                    // finds both the base tables and the views to follow.
                    cmd.CommandText = "SELECT v.[TABLE_CATALOG],v.[TABLE_SCHEMA],v.[TABLE_NAME],v.[COLUMN_NAME],t.[TABLE_TYPE]" +
                                      " FROM [INFORMATION_SCHEMA].[VIEW_COLUMN_USAGE] v" +
                                      " INNER JOIN [INFORMATION_SCHEMA].[TABLES] t ON v.[TABLE_SCHEMA] = t.[TABLE_SCHEMA] AND v.[TABLE_NAME] = t.[TABLE_NAME]" +
                                      " INNER JOIN [INFORMATION_SCHEMA].[COLUMNS] c ON v.[TABLE_SCHEMA] = c.[TABLE_SCHEMA] AND v.[TABLE_NAME] = c.[TABLE_NAME] AND v.[COLUMN_NAME] = c.[COLUMN_NAME]" +
                                      " WHERE v.[VIEW_SCHEMA] = " + ParameterName("viewSchema") + " AND v.[VIEW_NAME] = " + ParameterName("viewName") +
                                      " AND c.[DATA_TYPE] = " + ParameterName("geometryType");
                    // SQL Server does not let a view reference itself, so the levels come to an end.
                    var views = new Queue<KeyValuePair<string, string>>();
                    views.Enqueue(new KeyValuePair<string, string>(UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource)));
                    while (views.Count > 0)
                    {
                        KeyValuePair<string, string> view = views.Dequeue();
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(CreateParameter("viewSchema", view.Key));
                        cmd.Parameters.Add(CreateParameter("viewName", view.Value));
                        cmd.Parameters.Add(CreateParameter("geometryType", GeometryFieldType));
                        using (IDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                if (rdr.GetString(4) == "VIEW")
                                {
                                    views.Enqueue(new KeyValuePair<string, string>(rdr.GetString(1), rdr.GetString(2)));
                                }
                                else
                                {
                                    spatialTables.Add(new TableInfo
                                    {
                                        TableCatalog = rdr.GetString(0),
                                        TableSchema = rdr.GetString(1),
                                        TableName = rdr.GetString(2),
                                        GeometryColumnName = rdr.GetString(3)
                                    });
                                }
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    if (priorState != ConnectionState.Open && cmd.Connection.State == ConnectionState.Open)
                    {
                        try { cmd.Connection.Close(); }
                        catch { }
                    }
                }
            }

            return spatialTables;
        }

        #endregion

        #region Domains

        /// <summary>
        /// Tells whether an existing lookup table can serve the coded value domain. When it cannot,
        /// or the user declines it, lutName is changed to a free table name and false is returned.
        /// Outside a transaction a failed lookup counts as not the same domain; inside one the error
        /// is rethrown so the caller can roll back.
        /// </summary>
        internal override bool IsSameDomain(IField field, IFeatureClass fClass, ICodedValueDomain newCodedDomain, string lutSchema, ref string lutName, bool showMsg)
        {
            try
            {
                if (field == null || fClass == null || _dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                {
                    return false;
                }
                if (string.IsNullOrEmpty(lutSchema))
                {
                    lutSchema = _userDefaultSchema;
                }
                if (!ObjectExistsTransaction(ObjectTypes.Both, lutSchema, lutName))
                {
                    return false;
                }

                IDomain newDomain = (IDomain)newCodedDomain;
                string qualifiedLut = QualifyTableName(lutSchema, lutName, true);
                DataTable table = new DataTable() { CaseSensitive = true };
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    string lutSchemaParam = ParameterName(_lutSchemaColumn);
                    string lutNameParam = ParameterName(_lutNameColumn);
                    string columnNameParam = ParameterName("columnName");
                    // The domain rows that use the lookup table give its split and merge policies,
                    // and INFORMATION_SCHEMA gives the type of its value column.
                    cmd.CommandText = "SELECT DISTINCT d." + QuoteIdentifier(_domainSplitPolicyColumn) + ",d." + QuoteIdentifier(_domainMergePolicyColumn) + ",c.[DATA_TYPE]" +
                                      " FROM " + QualifyTableName(DomainsTableSchema, DomainsTableName) + " d" +
                                      " INNER JOIN [INFORMATION_SCHEMA].[COLUMNS] c ON c.[TABLE_SCHEMA] = d." + QuoteIdentifier(_lutSchemaColumn) + " AND c.[TABLE_NAME] = d." + QuoteIdentifier(_lutNameColumn) +
                                      " WHERE c.[COLUMN_NAME] = " + columnNameParam + " AND d." + QuoteIdentifier(_lutSchemaColumn) + " = " + lutSchemaParam +
                                      " AND d." + QuoteIdentifier(_lutNameColumn) + " = " + lutNameParam;
                    cmd.Parameters.Add(new SqlParameter(lutSchemaParam, UnquoteIdentifier(lutSchema)));
                    cmd.Parameters.Add(new SqlParameter(lutNameParam, UnquoteIdentifier(lutName)));
                    cmd.Parameters.Add(new SqlParameter(columnNameParam, UnquoteIdentifier(_codedDomainValueColumn)));
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(table);
                    }
                    // A table no domain row names is not a lookup table, and one with other policies
                    // or another value type does not fit.
                    if (table.Rows.Count == 0 ||
                        newDomain.SplitPolicy != EsriEnumNameToValue<esriSplitPolicyType>(table.Rows[0][0].ToString()) ||
                        newDomain.MergePolicy != EsriEnumNameToValue<esriMergePolicyType>(table.Rows[0][1].ToString()) ||
                        !ConvertEsriToDbFieldType(newDomain.FieldType).ToLower().StartsWith(table.Rows[0][2].ToString().ToLower()))
                    {
                        lutName = GetUniqueTableName(lutSchema, lutName);
                        return false;
                    }

                    // The value-name pairs are compared as invariant text, so a value read back from
                    // the table matches the domain's value whatever its numeric type.
                    cmd.Parameters.Clear();
                    cmd.CommandText = "SELECT " + QuoteIdentifier(_codedDomainValueColumn) + "," + QuoteIdentifier(_codedDomainNameColumn) + " FROM " + qualifiedLut;
                    var lutPairs = new HashSet<string>();
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            lutPairs.Add(CodedValuePair(rdr.GetValue(0), rdr.GetValue(1)));
                        }
                    }
                    var domainPairs = new HashSet<string>(Enumerable.Range(0, newCodedDomain.CodeCount).Select(i => CodedValuePair(newCodedDomain.get_Value(i), newCodedDomain.get_Name(i))));

                    string domainText = QuoteIdentifier(newDomain.Name) + " of feature class " + QuoteIdentifier(fClass.AliasName);
                    string msg;
                    // A domain with more codes can use the table only if it holds every pair of the
                    // table, the missing pairs then being added; otherwise the table must hold every
                    // pair of the domain.
                    if (newCodedDomain.CodeCount > lutPairs.Count)
                    {
                        if (!lutPairs.IsSubsetOf(domainPairs))
                        {
                            lutName = GetUniqueTableName(lutSchema, lutName);
                            return false;
                        }
                        msg = "The domain " + domainText + " contains all the value-name pairs of the lookup table " + qualifiedLut + " in the database.";
                    }
                    else
                    {
                        if (!domainPairs.IsSubsetOf(lutPairs))
                        {
                            lutName = GetUniqueTableName(lutSchema, lutName);
                            return false;
                        }
                        msg = "The lookup table " + qualifiedLut + " in the database contains all the value-name pairs of the domain " + domainText + ".";
                    }

                    if (!showMsg || ConfirmUseExistingLookupTable(msg + "\n\nDo you want to use the existing lookup table " + qualifiedLut + " for the domain of field " + QuoteIdentifier(field.Name) + "?"))
                    {
                        return true;
                    }
                    lutName = GetUniqueTableName(lutSchema, lutName);
                    return false;
                }
            }
            catch
            {
                if (_dbTransaction == null)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// A coded value and its name as one text, for comparing lookup tables with domains.
        /// </summary>
        private static string CodedValuePair(object value, object name)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) + "\u0000" + Convert.ToString(name, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Asks the user whether to use an existing lookup table; the default answer is No.
        /// </summary>
        private static bool ConfirmUseExistingLookupTable(string question)
        {
            return System.Windows.MessageBox.Show(question, Resources.ApplicationName, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
        }

        #endregion
    }
}

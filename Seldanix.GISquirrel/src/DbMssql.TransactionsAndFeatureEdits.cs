/*
 * Checks whether the current SQL Server login may change a table or view, manages the single
 * shared transaction held in _dbTransaction, turns column defaults to and from SQL text, and
 * inserts, updates, deletes and locks feature rows. Each command created here is enlisted in
 * _dbTransaction when one exists, so a transaction opened by BeginTransaction, or by UpdateFeature
 * itself, decides which edits commit or roll back together. Bulk edits need a fixed call order:
 * CreateBulkUpdateTables makes three temporary tables shaped like the source, the caller fills
 * them, and BulkUpdate applies deletes, updates and inserts from them and then drops them. Feature
 * values reach SQL through DbParametersMssql, filled by AddParametersToFeatureCommand, which
 * supplies both the command parameters and the column lists written into the statements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.Geodatabase;
using Microsoft.SqlServer.Types;
using DataTable = System.Data.DataTable;

namespace Seldanix.GISquirrel
{
    internal abstract partial class DbMssql : DbBaseClass
    {
        /// <summary>
        /// Returns true only when reason is still null or empty at the end, so callers must pass it
        /// in empty; any message already in it makes the result false even when every right is
        /// held.
        /// </summary>
        internal override bool IsUpdatable(string schemaName, string objectName, ref string reason)
        {
            try
            {
                // The state is tested as a flag, so a connection that is open and also busy
                // executing or fetching still passes.
                if (_dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                {
                    reason = "Database connection is not open.";
                    return false;
                }
                if (string.IsNullOrEmpty(objectName))
                {
                    reason = "No object name supplied";
                    return false;
                }
                if (string.IsNullOrEmpty(schemaName))
                    schemaName = _userDefaultSchema;
                // Anything not found as a table is handled as a view and must pass the
                // updatability query before the permission checks run.
                bool isTable = ObjectExistsTransaction(ObjectTypes.Table, schemaName, objectName);
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                        cmd.Transaction = _dbTransaction;
                    cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                    if (!isTable)
                    {
                        //Must be updatable view - can contain 1 base table, 2 base tables if one is using an instead of UPDATE, INSERT or DELETE trigger
                        cmd.CommandText = string.Format("WITH cte1 AS (SELECT COUNT(*) AS n FROM [INFORMATION_SCHEMA].[VIEW_TABLE_USAGE] WHERE [VIEW_SCHEMA] = {0} AND [VIEW_NAME] = {1} ),cte2 AS (SELECT COUNT(*) AS n FROM [sys].[triggers] t INNER JOIN [sys].[objects] o ON t.[parent_id] = o.[object_id] INNER JOIN [sys].[schemas] s ON o.[schema_id] = s.[schema_id] INNER JOIN [sys].[sql_modules] m ON t.[object_id] = m.[object_id] WHERE s.[name] = {0} AND o.[name] = {1} AND (PATINDEX('%INSTEAD OF INSERT%', m.definition) > 0 OR PATINDEX('%INSTEAD OF UPDATE%', m.definition) > 0 OR PATINDEX('%INSTEAD OF DELETE%', m.definition) > 0))SELECT CASE WHEN cte1.[n] <> 1 AND cte2.[n] < 3 THEN 'NO' ELSE 'YES' END AS [IS_UPDATABLE] FROM cte1,cte2", ParameterName("schemaName"), ParameterName("objectName"));
                        cmd.Parameters.AddWithValue(ParameterName("schemaName"), schemaName);
                        cmd.Parameters.AddWithValue(ParameterName("objectName"), objectName);
                        var viewIsUpdatable = cmd.ExecuteScalar();
                        // A null or DBNull result is treated like 'NO', so a view the query cannot
                        // assess is reported as not updatable.
                        if (viewIsUpdatable is DBNull || viewIsUpdatable == null || viewIsUpdatable.ToString().ToUpper().Equals("NO"))
                        {
                            reason = string.Format("View {0} is not updatable.", QualifyTableName(schemaName, objectName, true));
                            return false;
                        }
                        // The view parameters are cleared because the permission query below adds
                        // parameters with the same names again.
                        cmd.Parameters.Clear();
                    }
                    // The unquoted "schema.object" form is what the permission functions below
                    // take as the object name.
                    string entity = schemaName + "." + objectName;
                    // One permission query is chosen per server type; each returns rows with an
                    // empty subentity_name for object-level rights held, and rows naming a column
                    // for columns that lack rights.
                    if (_databaseVersion == MssqlVersion.Version2000)
                    {
                        // In this variant PERMISSIONS bits 2, 8 and 16 are mapped to UPDATE,
                        // INSERT and DELETE, and columns are listed where bit 2 is not set on the
                        // column.
                        cmd.CommandText = string.Format("SELECT {0} AS [entity_name],'' AS [subentity_name],'UPDATE' AS [permission_name] WHERE PERMISSIONS(OBJECT_ID({0}))&2 = 2 UNION SELECT {0} AS [entity_name],'' AS [subentity_name],'INSERT' AS [permission_name] WHERE PERMISSIONS(OBJECT_ID({0}))&8 = 8 UNION SELECT {0} AS [entity_name],'' AS [subentity_name],'DELETE' AS [permission_name] WHERE PERMISSIONS(OBJECT_ID({0}))&16 = 16 UNION SELECT TOP 100 PERCENT col.[TABLE_SCHEMA] + '.' + col.[TABLE_NAME] AS [entity_name],col.[COLUMN_NAME] AS [subentity_name],'UPDATE' AS [permission_name] FROM [INFORMATION_SCHEMA].[COLUMNS] col WHERE PERMISSIONS(OBJECT_ID([TABLE_SCHEMA] + '.' + [TABLE_NAME]), col.[COLUMN_NAME]) &2 <> 2 AND col.[TABLE_SCHEMA] = {1} AND col.[TABLE_NAME] = {2}", ParameterName("entity"), ParameterName("schemaName"), ParameterName("objectName"));
                    }
                    else if (IsAzure)
                    {
                        // In this variant HAS_PERMS_BY_NAME is used, and a column is listed when
                        // any one of UPDATE, INSERT or DELETE is not granted on it; COLLATE
                        // database_default lets the UNION combine strings of differing collations.
                        cmd.CommandText = string.Format("SELECT {0} COLLATE database_default AS [entity_name],'' COLLATE database_default AS [subentity_name],'UPDATE' AS [permission_name] WHERE HAS_PERMS_BY_NAME({0},'OBJECT','UPDATE') = 1 UNION SELECT {0} COLLATE database_default AS [entity_name],'' COLLATE database_default AS [subentity_name],'INSERT' AS [permission_name] WHERE HAS_PERMS_BY_NAME({0},'OBJECT','INSERT') = 1 UNION SELECT {0} COLLATE database_default AS [entity_name],'' COLLATE database_default AS [subentity_name],'DELETE' AS [permission_name] WHERE HAS_PERMS_BY_NAME({0},'OBJECT','DELETE') = 1 UNION SELECT OBJECT_SCHEMA_NAME(c.object_id) + '.' + OBJECT_NAME(c.object_id) AS [entity_name],[name] AS [subentity_name],'UPDATE' AS [permission_name] FROM [sys].[columns] AS c WHERE c.[object_id] = OBJECT_ID({0}) AND (HAS_PERMS_BY_NAME({0},'OBJECT','UPDATE',[name],'COLUMN') <> 1 OR HAS_PERMS_BY_NAME({0},'OBJECT','INSERT',[name],'COLUMN') <> 1 OR HAS_PERMS_BY_NAME({0},'OBJECT','DELETE',[name],'COLUMN') <> 1)", ParameterName("entity"));
                    }
                    else
                    {
                        // In this variant fn_my_permissions gives the object rights, and a column
                        // is listed when it has no UPDATE, INSERT or DELETE row of its own in
                        // fn_my_permissions.
                        cmd.CommandText = string.Format("SELECT [entity_name] COLLATE database_default AS [entity_name],[subentity_name] COLLATE database_default AS [subentity_name],[permission_name] FROM fn_my_permissions({0},'OBJECT') WHERE LEN([subentity_name]) = 0 AND [permission_name] IN ('UPDATE','INSERT','DELETE') UNION SELECT col.TABLE_SCHEMA + '.' + col.TABLE_NAME AS [entity_name],[COLUMN_NAME] AS [subentity_name],'UPDATE' AS [permission_name] FROM [INFORMATION_SCHEMA].COLUMNS col WHERE col.COLUMN_NAME NOT IN(SELECT [subentity_name] COLLATE database_default FROM fn_my_permissions({0},'OBJECT') WHERE [permission_name] IN ('UPDATE','INSERT','DELETE')) AND [TABLE_SCHEMA] = {1} AND [TABLE_NAME] = {2}", ParameterName("entity"), ParameterName("schemaName"), ParameterName("objectName"));
                    }
                    cmd.Parameters.AddWithValue(ParameterName("entity"), entity);
                    // The schema parameter falls back to an empty string here, since the default
                    // schema may also be null.
                    cmd.Parameters.AddWithValue(ParameterName("schemaName"), schemaName ?? string.Empty);
                    cmd.Parameters.AddWithValue(ParameterName("objectName"), objectName);
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    da.Fill(dt);
                    // Starts with all three rights listed and removes each one found; for example,
                    // if only UPDATE and INSERT rows come back, ", DELETE" remains and DELETE is
                    // reported as missing.
                    StringBuilder missingRights = new StringBuilder(", UPDATE, DELETE, INSERT");
                    StringBuilder deniedColumns = new StringBuilder();
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (dr["subentity_name"].ToString().Length == 0)
                        {
                            string right = dr["permission_name"].ToString();
                            missingRights = missingRights.Replace(", " + right, "");
                        }
                        else
                        {
                            // Column names are collected with a leading ", " each, the same
                            // separator later replaced by line breaks.
                            deniedColumns.Append(", ").Append(dr["subentity_name"]);
                        }
                    }
                    da.Dispose();
                    // Anything left in missingRights means at least one object-level right is missing. That
                    // message takes priority, and the column list is only reported when all object
                    // rights are present.
                    if (missingRights.Length > 0)
                    {
                        reason = "You do not have the following permission";
                        if (missingRights.Length > 1) reason += "s"; //plural
                        // The ", " separators become new lines, so each missing right appears on
                        // its own line after the colon.
                        reason += string.Format(" on {0}.{1}:{2}.", QuoteIdentifier(schemaName), QuoteIdentifier(objectName), missingRights.Replace(", ", Environment.NewLine).ToString());
                    }
                    if (missingRights.Length == 0 && deniedColumns.Length > 0)
                    {
                        reason = "You do not have UPDATE permissions on the following column";
                        if (deniedColumns.Length > 1) reason += "s"; //plural
                        // This branch only runs when all object rights are present, as the
                        // condition repeats the check on missingRights.
                        reason += string.Format(" of {0}.{1}:{2}", QuoteIdentifier(schemaName), QuoteIdentifier(objectName), deniedColumns.Replace(", ", Environment.NewLine));
                    }
                }
                // Success is judged only by whether any message was written to reason in the
                // branches above.
                return string.IsNullOrEmpty(reason);
            }
            catch
            {
                // Inside an open transaction the error is passed on to the caller; with no
                // transaction it becomes a false result and reason keeps whatever it held.
                if (_dbTransaction != null) throw;
                return false;
            }
        }
        /// <summary>
        /// Does nothing on a closed connection; otherwise any transaction already held is committed
        /// or rolled back, depending on commitPrevious, before a new one replaces it.
        /// </summary>
        internal override void BeginTransaction(IsolationLevel isolationLevel, bool commitPrevious)
        {
            if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                return;
            if (_dbTransaction != null)
            {
                if (commitPrevious)
                    _dbTransaction.Commit();
                else
                    _dbTransaction.Rollback();
            }
            // The new transaction becomes the one that every later command in this class enlists
            // in, until CommitTransaction or RollbackTransaction clears it.
            _dbTransaction = _dbConnection.BeginTransaction(isolationLevel);
        }
        internal override void CommitTransaction()
        {
            // With no transaction held these calls are no-ops, so calling them twice is harmless.
            if (_dbTransaction == null)
                return;
            _dbTransaction.Commit();
            // Clearing the field lets later commands run outside a transaction and lets
            // BeginTransaction and UpdateFeature start a fresh one.
            _dbTransaction = null;
        }
        internal override void RollbackTransaction()
        {
            if (_dbTransaction == null)
                return;
            _dbTransaction.Rollback();
            _dbTransaction = null;
        }
        /// <summary>
        /// Strips the wrapping SQL Server stores around a default definition and returns the bare
        /// value; for example "((0))" becomes "0" and "(N'abc')" becomes "abc".
        /// </summary>
        internal override string GetColumnDefault(string columnDefault)
        {
            if (string.IsNullOrEmpty(columnDefault)) return string.Empty;
            // Peels every layer of matching outer parentheses, since defaults such as numbers are
            // stored inside two pairs.
            while (columnDefault[0] == '(' && columnDefault[columnDefault.Length - 1] == ')')
                columnDefault = columnDefault.Substring(1, columnDefault.Length - 2);
            // A Unicode literal loses its N prefix and both quotes; a plain quoted literal loses
            // just its quotes. Doubled quotes inside the value are left as they are.
            if (columnDefault.StartsWith("N'") && columnDefault[columnDefault.Length - 1] == '\'')
                columnDefault = columnDefault.Substring(2, columnDefault.Length - 3);
            else if (columnDefault[0] == '\'' && columnDefault[columnDefault.Length - 1] == '\'')
                columnDefault = columnDefault.Substring(1, columnDefault.Length - 2);
            return columnDefault;
        }
        /// <summary>
        /// Builds, but does not run, the ALTER TABLE statement that adds a default constraint named
        /// "DF_&lt;table&gt;_&lt;field&gt;"; an empty string means there is nothing to add.
        /// </summary>
        internal override string SetColumnDefault(string tableSchema, string tableName, IField field)
        {
            if (string.IsNullOrEmpty(tableName) || field == null || field.DefaultValue.Equals(DBNull.Value)) return string.Empty;
            if (string.IsNullOrEmpty(tableSchema)) tableSchema = _userDefaultSchema;
            string fieldName = field.Name;
            string defaultValue = string.Empty;
            switch (field.Type)
            {
                case esriFieldType.esriFieldTypeString:
                    // String defaults are quoted with embedded quotes doubled, so a default of
                    // O'Neil is written as 'O''Neil'.
                    defaultValue = string.Format("'{0}'", field.DefaultValue.ToString().Replace("'", "''"));
                    break;
                case esriFieldType.esriFieldTypeDate:
                    // Date defaults are converted to a .NET date first, and the result's text form
                    // is written inside quotes.
                    defaultValue = string.Format("'{0}'", ArcObjectsUtilitiesClass.EsriDateTimeDefaultToDotNetDateTime(field.DefaultValue));
                    break;
                default:
                    // Other types, such as numbers, are written with their text form as is,
                    // without quotes.
                    defaultValue = field.DefaultValue.ToString();
                    break;
            }
            return string.Format("ALTER TABLE {0}.{1} ADD CONSTRAINT {2} DEFAULT ({3}) FOR {4}",
                QuoteIdentifier(tableSchema), QuoteIdentifier(tableName), QuoteIdentifier("DF_" + tableName + "_" + fieldName),
                defaultValue, QuoteIdentifier(fieldName));
        }
        /// <summary>
        /// The out names stay null when the connection is closed or the source has no columns, so
        /// callers must check them before filling or passing them to BulkUpdate.
        /// </summary>
        internal override void CreateBulkUpdateTables(DbFeatureClass dbFClass, out string insertTmpTable, out string updateTmpTable, out string deleteTmpTable)
        {
            insertTmpTable = null;
            updateTmpTable = null;
            deleteTmpTable = null;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;
                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        // Produces one column definition per row in ordinal order, such as "[Name]
                        // [nvarchar](50)", "[Notes] [nvarchar](MAX)" when the stored length is -1,
                        // or "[Price] [decimal](18,2)" with precision and scale.
                        cmd.CommandText = string.Format("WITH cte AS (SELECT c.[name] AS [COLUMN_NAME],COLUMNPROPERTY(c.[object_id],c.[name], 'ordinal') AS [ORDINAL_POSITION],CONVERT(nvarchar(4000),OBJECT_DEFINITION(c.[default_object_id])) AS [COLUMN_DEFAULT],c.[is_nullable] AS [IS_NULLABLE],ISNULL(TYPE_NAME(c.[system_type_id]), t.[name]) AS [DATA_TYPE],CASE WHEN c.[system_type_id] IN (165,167,231) THEN COLUMNPROPERTY(c.[object_id],c.[name],'charmaxlen') ELSE NULL END AS [CHARACTER_MAXIMUM_LENGTH],CONVERT(tinyint, CASE WHEN c.[system_type_id] IN (62,106,108) THEN c.[precision] END) AS [NUMERIC_PRECISION],CONVERT(int, CASE WHEN c.[system_type_id] IN (40,41,42,43,58,61) THEN NULL ELSE ODBCSCALE(c.[system_type_id],c.[scale]) END) AS [NUMERIC_SCALE],c.[is_identity] AS [IS_IDENTITY] FROM [sys].[objects] o INNER JOIN [sys].[columns] c ON c.[object_id] = o.[object_id] LEFT JOIN [sys].[types] t ON c.[user_type_id] = t.[user_type_id] WHERE o.[type] IN ('U','V') AND o.[object_id] = OBJECT_ID(QUOTENAME({0}) + '.' + QUOTENAME({1}))) SELECT QUOTENAME([COLUMN_NAME]) + ' ' + QUOTENAME([DATA_TYPE]) + CASE WHEN [CHARACTER_MAXIMUM_LENGTH] IS NULL THEN '' ELSE '(' + CASE WHEN [CHARACTER_MAXIMUM_LENGTH] = -1 THEN 'MAX' ELSE CAST([CHARACTER_MAXIMUM_LENGTH] AS [nvarchar]) END + ')' END + CASE WHEN [NUMERIC_PRECISION] IS NULL THEN '' ELSE '(' + CAST([NUMERIC_PRECISION] AS [nvarchar]) + CASE WHEN [NUMERIC_SCALE] IS NULL THEN '' ELSE ',' + CAST([NUMERIC_SCALE] AS [nvarchar]) END + ')' END FROM cte ORDER BY [ORDINAL_POSITION]", ParameterName("dataSourceSchema"), ParameterName("dataSource"));
                        cmd.Parameters.AddWithValue(ParameterName("dataSourceSchema"), dbFClass.DataSourceSchema);
                        cmd.Parameters.AddWithValue(ParameterName("dataSource"), dbFClass.DataSource);
                        StringBuilder sb = new StringBuilder();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Each definition is prefixed with a comma, so the list starts
                                // with one comma that is removed when the template is built.
                                if (!reader.IsDBNull(0))
                                    sb.AppendFormat(",{0}", reader.GetString(0));
                            }
                        }
                        if (sb.Length > 1)
                        {
                            cmd.Parameters.Clear();
                            // The {0} placeholder is kept in the template so the same column list
                            // is used for all three tables below.
                            string createTableTemplate = sb.Remove(0, 1).Insert(0, "CREATE TABLE {0} (").Append(")").ToString();
                            // One GUID in "N" format, 32 hex digits without hyphens, is shared by
                            // the three names so they belong together and do not collide with
                            // another call's tables.
                            string tempTableId = Guid.NewGuid().ToString("N");
                            // The "#" prefix makes these SQL Server local temporary tables, seen
                            // only by this connection's session, so they must be filled and used
                            // on the same connection.
                            insertTmpTable = QuoteIdentifier(string.Format("#temp_{0}_ins", tempTableId));
                            updateTmpTable = QuoteIdentifier(string.Format("#temp_{0}_upd", tempTableId));
                            deleteTmpTable = QuoteIdentifier(string.Format("#temp_{0}_del", tempTableId));
                            cmd.CommandText = string.Format(createTableTemplate, insertTmpTable);
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = string.Format(createTableTemplate, updateTmpTable);
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = string.Format(createTableTemplate, deleteTmpTable);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                return;
            }
            catch
            {
                // Errors are passed on unchanged; tables already created before a failure are not
                // dropped here.
                throw;
            }
        }
        /// <summary>
        /// Expects the three temporary tables from CreateBulkUpdateTables to be filled already; it
        /// applies them to the source and then drops them. A closed connection is opened for the
        /// call and closed again at the end.
        /// </summary>
        internal override void BulkUpdate(DbFeatureClass dbFClass, string insertTmpTable, string updateTmpTable, string deleteTmpTable, IFeature feature, string esriLengthField, string esriAreaField, bool unlockFeatures, bool insertLastEditedBy, bool insertLastEditedDate)
        {
            ConnectionState connectionState = _dbConnection.State;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    _dbConnection.Open();
                using (SqlCommand command = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                        command.Transaction = _dbTransaction;
                    command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                    // Finds the columns that must not be written: identity, computed and row-GUID
                    // columns, plus primary key columns, including those of a view's base tables.
                    // The older-server form also takes single-column unique index keys.
                    command.CommandText = _databaseVersion == MssqlVersion.Version2000
                        ? "SELECT c.[name] AS [COLUMN_NAME] FROM [sysindexes] i INNER JOIN [sysindexkeys] ik on i.[id] = ik.[id] AND i.[indid] = ik.[indid] INNER JOIN [sys].[sysobjects] o on i.[id] = o.[id] INNER JOIN [sys].[sysusers] u on o.[uid] = u.[uid] INNER JOIN [sys].[syscolumns] c on ik.[id] = c.[id] AND ik.[colid] = c.[colid] INNER JOIN (SELECT ik.[id],ik.[indid],COUNT(*) AS N FROM [sysindexkeys] ik GROUP BY ik.[id],ik.[indid] HAVING COUNT(*) = 1 ) AS ikc ON i.[id] = ikc.[id] AND i.[indid] = ikc.[indid] LEFT JOIN [sysobjects] op ON op.[name] = i.[name] AND op.[parent_obj] = o.[id] WHERE (c.[iscomputed] = 1 OR COLUMNPROPERTY(c.[id],c.[name],'IsIdentity') = 1 OR COLUMNPROPERTY(c.[id],c.[name],'IsRowGuidCol') = 1 OR ((INDEXPROPERTY(i.[id],i.[name],'IsHypothetical') = 0 AND INDEXPROPERTY(i.[id],i.[name],'IsStatistics') = 0 AND INDEXPROPERTY(i.[id],i.[name],'IsAutoStatistics') = 0) AND (c.[colstat] & 1 = 1 OR INDEXPROPERTY(o.[id], i.[name],'IsUnique') = 1 OR op.[xtype] IN ('PK','UQ')))) AND u.[name] = @tableSchema AND o.[name] = @tableName ORDER BY c.[colorder]"
                        : "SELECT c.COLUMN_NAME FROM [INFORMATION_SCHEMA].[COLUMNS] c WHERE (COLUMNPROPERTY(OBJECT_ID(QUOTENAME(c.[TABLE_SCHEMA]) + '.' + QUOTENAME(c.[TABLE_NAME])),c.[COLUMN_NAME],'IsIdentity') = 1 OR COLUMNPROPERTY(OBJECT_ID(QUOTENAME(c.[TABLE_SCHEMA]) + '.' + QUOTENAME(c.[TABLE_NAME])),c.[COLUMN_NAME],'IsComputed') = 1 OR COLUMNPROPERTY(OBJECT_ID(QUOTENAME(c.[TABLE_SCHEMA]) + '.' + QUOTENAME(c.[TABLE_NAME])),c.[COLUMN_NAME],'IsRowGuidCol') = 1) AND c.[TABLE_SCHEMA] = @tableSchema AND c.[TABLE_NAME] = @tableName UNION SELECT c.[COLUMN_NAME] FROM [INFORMATION_SCHEMA].[KEY_COLUMN_USAGE] c INNER JOIN [INFORMATION_SCHEMA].[TABLE_CONSTRAINTS] t ON c.[TABLE_SCHEMA] = t.[TABLE_SCHEMA] AND c.[TABLE_NAME] = t.[TABLE_NAME] AND t.[CONSTRAINT_NAME] = c.[CONSTRAINT_NAME] WHERE t.[CONSTRAINT_TYPE] = 'PRIMARY KEY' AND (c.[TABLE_SCHEMA] = @tableSchema AND c.[TABLE_NAME] = @tableName OR c.[TABLE_SCHEMA] + '.' + c.[TABLE_NAME] IN (SELECT [TABLE_SCHEMA] + '.' + [TABLE_NAME] FROM [INFORMATION_SCHEMA].[VIEW_TABLE_USAGE] vtu WHERE vtu.[VIEW_SCHEMA] = @tableSchema AND vtu.[VIEW_NAME] = @tableName))";
                    command.Parameters.AddWithValue("@tableSchema", dbFClass.DataSourceSchema);
                    command.Parameters.AddWithValue("@tableName", dbFClass.DataSource);
                    string[] excludedColumns = null;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        List<string> cols = new List<string>();
                        while (reader.Read())
                        {
                            cols.Add(reader.GetString(0));
                        }
                        excludedColumns = cols.ToArray();
                    }
                    // AddParametersToFeatureCommand is run only to fill dbParameters with the
                    // field lists; the parameters it adds to the command are cleared straight
                    // after, as these bulk statements read values from the temporary tables.
                    DbParametersMssql dbParameters = new DbParametersMssql(this, dbFClass);
                    AddParametersToFeatureCommand(command, dbParameters, dbFClass, feature, false, null, esriLengthField, esriAreaField, insertLastEditedBy, insertLastEditedDate);
                    command.Parameters.Clear();
                    string quotedName = QuoteIdentifier(dbFClass.DataSourceSchema) + "." + QuoteIdentifier(dbFClass.DataSource);
                    // The insert column list leaves out the excluded columns, so identity and
                    // computed values are produced by the server.
                    string insertCols = dbParameters.Fields(excludedColumns);
                    string unlockColumn = string.Empty;
                    if (unlockFeatures)
                        unlockColumn = string.Format(",{0}=NULL", QuoteIdentifier(Properties.Resources.LockedByColumn));
                    //Use MERGE - delete rows, then update existing rows, then insert new rows.
                    command.CommandText = string.Format("DELETE FROM {0} WHERE {1} IN (SELECT {1} FROM {2})", quotedName, QuoteIdentifier(dbFClass.IdColumn), deleteTmpTable);
                    // Deletes run first, so a row listed for deletion is gone before the update
                    // and insert steps below.
                    command.ExecuteNonQuery();
                    // The locked-by assignment is first removed from the update list, then
                    // ",L=NULL" is appended when unlocking, and every item is prefixed with "t.";
                    // for example "A=u.A, L=u.L" becomes "t.A=u.A,t.L=NULL" when unlockFeatures is
                    // true.
                    command.CommandText = string.Format("MERGE {0} AS t USING {1} AS u ON t.{2} = u.{2} WHEN MATCHED THEN UPDATE SET {3};",
                        quotedName, updateTmpTable, QuoteIdentifier(dbFClass.IdColumn),
                        "t." + Regex.Replace(Regex.Replace(dbParameters.BulkUpdateFields(excludedColumns), ",\\s*" + Regex.Escape(QuoteIdentifier(Properties.Resources.LockedByColumn)) + "\\s*=\\s*\\w\\." + Regex.Escape(QuoteIdentifier(Properties.Resources.LockedByColumn)), string.Empty) + unlockColumn, ",\\s*", ",t.")
                        );
                    command.ExecuteNonQuery();
                    // Rows from the insert table are added as is, without any check against
                    // existing ids.
                    command.CommandText = string.Format("INSERT INTO {0} ({1}) SELECT {1} FROM {2}", quotedName, insertCols, insertTmpTable);
                    command.ExecuteNonQuery();
                    // Rows in the update table whose id has no match in the source are inserted
                    // instead of updated, so rows absent from the source are added rather than
                    // lost.
                    command.CommandText = string.Format("INSERT INTO {0} ({1}) SELECT {1} FROM {2} AS u WHERE u.{3} NOT IN (SELECT {3} FROM {0})", quotedName, insertCols, updateTmpTable, QuoteIdentifier(dbFClass.IdColumn));
                    command.ExecuteNonQuery();
                    // The temporary tables are dropped only after all four statements succeed; an
                    // earlier failure leaves them in the session.
                    command.CommandText = string.Format("DROP TABLE {0}", insertTmpTable);
                    command.ExecuteNonQuery();
                    command.CommandText = string.Format("DROP TABLE {0}", updateTmpTable);
                    command.ExecuteNonQuery();
                    command.CommandText = string.Format("DROP TABLE {0}", deleteTmpTable);
                    command.ExecuteNonQuery();
                }
                return;
            }
            catch
            {
                throw;
            }
            finally
            {
                // The connection is closed only when it was closed on entry, so a caller's open
                // connection is left open.
                if (connectionState == ConnectionState.Closed)
                    _dbConnection.Close();
            }
        }
        /// <summary>
        /// Requires an open connection and throws otherwise; when pkVal is given, identity insert
        /// is tried so the caller's key value can be stored.
        /// </summary>
        internal override void InsertFeature(DbFeatureClass dbFClass, string tableName, IFeature feature, bool insertPk, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEdeditedBy, bool insertLastEditedDate)
        {
            bool identityInsert = false;
            SqlCommand command = null;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    if (pkVal != null)
                    {
                        try
                        {
                            // A failure to turn on identity insert is ignored and the insert still
                            // runs; the flag is set only on success, so the finally block turns it
                            // off only when it was turned on.
                            SetIdentityInsert(tableName, true);
                            identityInsert = true;
                        }
                        catch { }
                    }
                    command = _dbConnection.CreateCommand();
                    if (_dbTransaction != null)
                        command.Transaction = _dbTransaction;
                    command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                    DbParametersMssql dbParameters = new DbParametersMssql(this, dbFClass);
                    AddParametersToFeatureCommand(command, dbParameters, dbFClass, feature, insertPk, pkVal, esriLengthField, esriAreaField, insertLastEdeditedBy, insertLastEditedDate);
                    // A null or empty tableName means the feature class's own source, qualified
                    // with its schema.
                    if (string.IsNullOrEmpty(tableName))
                        tableName = QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
                    // Column names and value placeholders come from the same dbParameters, so
                    // their order matches the parameters added by AddParametersToFeatureCommand.
                    command.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", tableName, dbParameters.Fields(null), dbParameters.InsertFields(null));
                    command.ExecuteNonQuery();
                }
                else
                {
                    throw new Exception("Database connection is not open");
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Identity insert is turned off even when the insert fails, before the command is
                // disposed.
                if (identityInsert) SetIdentityInsert(tableName, false);
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
        }
        /// <summary>
        /// If no transaction exists, one is started here and committed on success; any failure then
        /// rolls it back and is rethrown. Inside a caller's transaction, errors are rethrown carrying
        /// only the message.
        /// </summary>
        internal override void UpdateFeature(DbFeatureClass dbFClass, string tableName, int id, IFeature feature, string esriLengthField, string esriAreaField, bool insertLastEdeditedBy, bool insertLastEditedDate)
        {
            SqlCommand cmd = null;
            try
            {
                // With no connection object the method does nothing and raises no error.
                if (_dbConnection != null)
                {
                    // The state on entry is kept so the inner finally can close only a connection
                    // this method opened.
                    ConnectionState dbConnectionState = _dbConnection.State;
                    if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                        _dbConnection.Open();
                    bool beginTransaction = false;
                    try
                    {
                        DbParametersMssql dbParameters = new DbParametersMssql(this, dbFClass);
                        cmd = _dbConnection.CreateCommand();
                        if (_dbTransaction == null)
                        {
                            _dbTransaction = _dbConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                            beginTransaction = true;
                        }
                        cmd.Transaction = _dbTransaction;
                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        // The id is always passed as a parameter named after the id column, both
                        // in the existence check and in the update.
                        string whereClause = string.Format("WHERE {0} = {1}", QuoteIdentifier(dbFClass.IdColumn), ParameterName(dbFClass.IdColumn));
                        // n starts at 1, so when a table name is passed in, the existence check is
                        // skipped and an update is assumed.
                        int n = 1;
                        if (string.IsNullOrEmpty(tableName))
                        {
                            tableName = QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
                            cmd.CommandText = string.Format("SELECT COUNT(*) AS N FROM {0} {1}", tableName, whereClause);
                            cmd.Parameters.AddWithValue(ParameterName(dbFClass.IdColumn), id);
                            // A count of 0 means no row has this id, and the feature is inserted
                            // instead.
                            n = Convert.ToInt32(cmd.ExecuteScalar());
                            cmd.Parameters.Clear();
                        }
                        if (n == 0)
                        {
                            //Feature does not exist, insert it
                            InsertFeature(dbFClass, null, feature, false, null, esriLengthField, esriAreaField, insertLastEdeditedBy, insertLastEditedDate);
                        }
                        else
                        {
                            AddParametersToFeatureCommand(cmd, dbParameters, dbFClass, feature, false, null, esriLengthField, esriAreaField, insertLastEdeditedBy, insertLastEditedDate);
                            cmd.CommandText = string.Format("UPDATE {0} SET {1} {2}", tableName, dbParameters.UpdateFields(null), whereClause);
                            // The id parameter is added after the feature parameters, so it sits
                            // beside them without being cleared.
                            cmd.Parameters.Add(new SqlParameter(ParameterName(dbFClass.IdColumn), id));
                            cmd.ExecuteNonQuery();
                        }
                        if (beginTransaction)
                        {
                            // Only a transaction this method started is committed; a caller's
                            // transaction is left for the caller to finish.
                            _dbTransaction.Commit();
                            _dbTransaction = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (beginTransaction && _dbTransaction != null)
                        {
                            //Rollback and discard the transaction, we've not succesfully saved the changes
                            try
                            {
                                // A failure during rollback is ignored so the original error is
                                // the one rethrown.
                                _dbTransaction.Rollback();
                            }
                            catch { }
                            _dbTransaction = null;
                            throw;
                        }
                        else
                        {
                            // Outside this method's own transaction, the error is replaced by a
                            // new exception holding only its message, so the original type and
                            // stack trace are not passed on.
                            throw new Exception(ex.Message);
                        }
                    }
                    finally
                    {
                        // Closes the connection only when it was closed on entry and this method
                        // opened it.
                        if (_dbConnection != null && dbConnectionState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                            _dbConnection.Close();
                    }
                }
                return;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }
            }
        }
        /// <summary>
        /// Does nothing when the connection is missing or not open; the delete affects every row
        /// whose id column equals id.
        /// </summary>
        internal override void DeleteFeature(DbFeatureClass dbFClass, int id)
        {
            try
            {
                if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        // The table is qualified with its schema; the parameter name is taken from
                        // IdColumnName while the compared column is the feature class's IdColumn.
                        cmd.CommandText = string.Format("DELETE FROM {0} WHERE {1} = {2}", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), QuoteIdentifier(dbFClass.IdColumn), ParameterName(IdColumnName));
                        cmd.Parameters.Add(new SqlParameter(ParameterName(IdColumnName), id));
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;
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
        /// Claims rows for the current user by writing UserName into the locked-by column and
        /// returns the number of rows changed, or -1 when the connection is not open.
        /// </summary>
        internal override int LockSelectedFeatures(DbFeatureClass dbFClass, string featureList)
        {
            try
            {
                if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        // featureList is written directly into IN (...), so it must be a SQL list
                        // of ids such as "1,2,3". Rows locked by another user are skipped, so with
                        // id 2 held elsewhere the call returns 2 rather than 3.
                        cmd.CommandText = string.Format("UPDATE {0} SET {1} = {2} WHERE {3} IN ({4}) AND ({1} IS NULL OR {1} = '' OR {1} = {2})", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), QuoteIdentifier(Properties.Resources.LockedByColumn), ParameterName("userName"), QuoteIdentifier(dbFClass.IdColumn), featureList);
                        cmd.Parameters.Add(new SqlParameter(ParameterName("userName"), UserName));
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;
                        return cmd.ExecuteNonQuery();
                    }
                }
                return -1;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Like LockSelectedFeatures but over the whole table: every row that is free or already
        /// held by this user is locked, and the count of such rows is returned, or -1 on a closed
        /// connection.
        /// </summary>
        internal override int LockAllFeatures(DbFeatureClass dbFClass)
        {
            try
            {
                if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        // Rows already locked by another user are left untouched and are not
                        // counted in the result.
                        cmd.CommandText = string.Format("UPDATE {0} SET {1} = {2} WHERE ({1} IS NULL OR {1} = '' OR {1} = {2})", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), QuoteIdentifier(Properties.Resources.LockedByColumn), ParameterName("userName"));
                        cmd.Parameters.Add(new SqlParameter(ParameterName("userName"), UserName));
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;
                        return cmd.ExecuteNonQuery();
                    }
                }
                return -1;
            }
            catch
            {
                throw;
            }
        }
    }
}

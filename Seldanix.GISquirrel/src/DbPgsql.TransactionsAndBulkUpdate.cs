/*
 * Runs the PostgreSQL side of transactions, column defaults, view definitions, updatability checks
 * and feature editing over one shared connection, `_dbConnection`. Each command is attached to
 * `_dbTransaction` when one is open, so it runs inside the current transaction. View text goes on
 * a round trip: GetViewDefinition fetches the SELECT body, AnalyzeViewDefinition splits it into
 * six ordered elements, and ComposeViewDefinition builds a CREATE/ALTER statement from them. Bulk
 * editing needs two calls in order. CreateBulkUpdateTables makes three session temporary tables
 * and returns their quoted names. BulkUpdate then applies the delete, update and insert tables to
 * the target and drops them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Npgsql;

namespace Seldanix.GISquirrel
{
    internal partial class DbPgsql : DbBaseClass
    {
        #region Public methods
        #region Transactions

        /// <summary>
        /// Only one transaction is tracked at a time, so any open one is first committed or rolled
        /// back, depending on commitPrevious.
        /// </summary>
        internal override void BeginTransaction(IsolationLevel isolationLevel, bool commitPrevious)
		{
            // The open-state test stops Commit or Rollback being called on a transaction whose
            // connection has already closed.
            if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open && _dbTransaction != null)
                if (commitPrevious)
                    _dbTransaction.Commit();
                else
                    _dbTransaction.Rollback();
            // The field is overwritten without being cleared first, so every later command in this
            // class is attached to the new transaction.
            _dbTransaction = _dbConnection.BeginTransaction(isolationLevel);
        }

		/// <summary>
		/// Calling this when no transaction is open does nothing.
		/// </summary>
		internal override void CommitTransaction()
		{
			if (_dbTransaction == null) return;
		    _dbTransaction.Commit();
		    // The field is cleared so later commands are not attached to a finished transaction
		    // and BeginTransaction does not try to commit it again.
		    _dbTransaction = null;
		}

		/// <summary>
		/// Calling this when no transaction is open does nothing; like CommitTransaction, it clears
		/// the field afterwards.
		/// </summary>
		internal override void RollbackTransaction()
		{
			if (_dbTransaction == null) return;
		    _dbTransaction.Rollback();
		    _dbTransaction = null;
		}

		#endregion
        #region Geodatabase structure analysis
        /// <summary>
        /// Turns a catalog default expression into a bare value. Example: "('abc'::character
        /// varying)" loses its outer parentheses, then the text from the first "::" on, then its
        /// quotes, giving "abc"; "(0)" gives "0". Null or empty input gives an empty string.
        /// </summary>
        internal override string GetColumnDefault(string columnDefault)
		{
			if (string.IsNullOrEmpty(columnDefault)) return string.Empty;
			// The loop strips nested pairs, so "((5))" becomes "5". It checks only the first and
			// last characters, not whether they form one matching pair.
			while(columnDefault[0] == '(' && columnDefault[columnDefault.Length - 1] == ')')
				columnDefault = columnDefault.Substring(1,columnDefault.Length - 2);
			// Only the text before the first "::" cast is kept. RemoveEmptyEntries drops empty
			// pieces, so First() takes the first non-empty one.
			columnDefault = columnDefault.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries).First();
			// N'…' and E'…' literals lose their two-character prefix and closing quote; a plain
			// '…' literal loses one quote at each end.
			if (columnDefault.StartsWith("N'") && columnDefault[columnDefault.Length - 1] == '\'')
				columnDefault = columnDefault.Substring(2,columnDefault.Length - 3);
			else if (columnDefault.StartsWith("E'") && columnDefault[columnDefault.Length - 1] == '\'')
				columnDefault = columnDefault.Substring(2,columnDefault.Length - 3);
			else if (columnDefault[0] == '\'' && columnDefault[columnDefault.Length - 1] == '\'')
				columnDefault = columnDefault.Substring(1,columnDefault.Length - 2);
			return columnDefault;
		}

		/// <summary>
		/// Builds, but does not run, an ALTER TABLE … SET DEFAULT statement for the field. An empty
		/// string means there is nothing to run: no table name, no field, a DBNull default, or a
		/// function default that is being skipped.
		/// </summary>
		internal override string SetColumnDefault(string tableSchema, string tableName, IField field)
		{
			// A missing schema falls back to the user's default schema on the next line.
			if (string.IsNullOrEmpty(tableName) || field == null || field.DefaultValue.Equals(DBNull.Value)) return string.Empty;
            if (string.IsNullOrEmpty(tableSchema)) tableSchema = _userDefaultSchema;
			string fieldName = field.Name,
				sqlDefault = string.Empty,
				defaultValue = Convert.ToString(field.DefaultValue, System.Globalization.CultureInfo.InvariantCulture);
			// When _removeDefaultValueFunctions is set, a default ending in "()" (for example
			// "now()") is skipped; sqlDefault stays empty and the method returns an empty string.
			if (!_removeDefaultValueFunctions || !defaultValue.EndsWith("()"))
				switch (field.Type)
				{
					case esriFieldType.esriFieldTypeString:
						// Embedded quotes are doubled, so O'Brien becomes 'O''Brien'.
						sqlDefault = $"'{defaultValue.Replace("'", "''")}'";
						break;
					case esriFieldType.esriFieldTypeDate:
						// The date default is converted to a .NET DateTime and written as a quoted
						// ISO literal.
						sqlDefault = $"'{ArcObjectsUtilitiesClass.EsriDateTimeDefaultToDotNetDateTime(field.DefaultValue):s}'";
						break;
					default:
						sqlDefault = defaultValue;
						break;
				}
			// Example: a numeric default of 1.5 on column "x" gives ALTER TABLE <qualified table>
			// ALTER COLUMN "x" SET DEFAULT 1.5. The invariant culture keeps the decimal point as
			// "1.5" and not "1,5".
			return string.IsNullOrEmpty(sqlDefault) 
                ? string.Empty 
                : $"ALTER TABLE {QualifyTableName(tableSchema,tableName,true)} ALTER COLUMN {QuoteIdentifier(fieldName)} SET DEFAULT {sqlDefault}";
		}
		#endregion
		#region View definition
		/// <summary>
		/// Elements are read by position in the order AnalyzeViewDefinition builds them: 0 command,
		/// 1 schema, 2 name, 3 column list, 4 attributes, 5 SELECT. The list is passed by ref and
		/// the replaced elements are written back into it, so the caller sees the new name, schema
		/// and command.
		/// </summary>
		internal override string ComposeViewDefinition(ref List<SqlViewStatementElement> viewStatementElements, string newSchema = null, string newName = null)
		{
			try
			{
                // A view with no SELECT body gives null. A null list gets past this check, fails
                // on the next index and also ends in null through the catch.
                if (viewStatementElements != null && string.IsNullOrEmpty(viewStatementElements[5].Value))
                    return null;
                // newName wins over the parsed name; with neither, no statement can be built and
                // null is returned.
                if (!string.IsNullOrEmpty(newName)) viewStatementElements[2] = new SqlViewStatementElement(viewStatementElements[2].Name, newName);
				else if (string.IsNullOrEmpty(viewStatementElements[2].Value)) return null;
				if (!string.IsNullOrEmpty(newSchema)) viewStatementElements[1] = new SqlViewStatementElement(viewStatementElements[1].Name, newSchema);
				else if (string.IsNullOrEmpty(viewStatementElements[1].Value)) viewStatementElements[1] = new SqlViewStatementElement(viewStatementElements[1].Name,_userDefaultSchema);
				// A bare SELECT has no command, so CREATE OR REPLACE is the default: CreateView
				// overwrites an existing view.
				if (string.IsNullOrEmpty(viewStatementElements[0].Value)) viewStatementElements[0] = new SqlViewStatementElement(viewStatementElements[0].Name,"CREATE OR REPLACE");
				// The column list and WITH attributes each get a trailing newline only when
				// present. A bare SELECT therefore gives "CREATE OR REPLACE VIEW <name>\n
				// AS\nSELECT …".
				string columnList = viewStatementElements[3].Value, viewAttributes = viewStatementElements[4].Value;
				if (!string.IsNullOrEmpty(columnList)) columnList += Environment.NewLine;
				if (!string.IsNullOrEmpty(viewAttributes)) viewAttributes += Environment.NewLine;
				return
					$"{viewStatementElements[0].Value} VIEW {QualifyTableName(viewStatementElements[1].Value,viewStatementElements[2].Value,true)}\n{columnList}{viewAttributes} AS\n{viewStatementElements[5].Value}";
			}
			catch
			{
				// Any failure, including a list with fewer than six elements, gives null rather
				// than an exception.
				return null;
			}
        }

        /// <summary>
        /// Splits a view statement into six named elements, in the order ComposeViewDefinition
        /// reads them. The whole CREATE/ALTER … VIEW … AS header is optional in the pattern, so a
        /// bare SELECT also matches. It then gives an empty command and column list and the default
        /// schema.
        /// </summary>
        internal override List<SqlViewStatementElement> AnalyzeViewDefinition(string sql)
        {
            try
            {
                // The match is case-insensitive. The view_schema_dot group keeps its trailing dot,
                // and everything after the header goes into the sql group. Because (.|\n)+ needs
                // at least one character, empty text does not match and null is returned; null
                // text throws and is caught.
                var m = System.Text.RegularExpressions.Regex.Match(sql,
                    @"\A\s*((?<command>(CREATE\s+OR\s+REPLACE|CREATE|ALTER))\s+VIEW\s+(?<view_schema_dot>(""(""""|[^""])+""|\S+|\[(.|\n)+\])\.)*(?<view_name>(""(""""|[^""])+""|\S+|\[(.|\n)+\]))\s*(?<columns>\((\S+|\[(.|\n)+\])(\s*,\s*(\S+|\[(.|\n)+\]))*\))*\s*(?<view_attributes>WITH\s+(security_barrier)(\s*,\s*(security_barrier))*)*\s+AS\s+)*(?<sql>(.|\n)+)\z",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    var r = new List<SqlViewStatementElement>(6);
                    r.Add(new SqlViewStatementElement("Command", m.Groups["command"].Value));
                    string viewSchema;
                    // The trailing dot is removed before unquoting, so "public". becomes public.
                    if (!string.IsNullOrEmpty(m.Groups["view_schema_dot"].Value))
                        viewSchema = UnquoteIdentifier(System.Text.RegularExpressions.Regex.Replace(m.Groups["view_schema_dot"].Value, @"\.\z", ""));
                    else
                        viewSchema = _userDefaultSchema;
                    r.Add(new SqlViewStatementElement("ViewSchema", viewSchema));
                    r.Add(new SqlViewStatementElement("ViewName", UnquoteIdentifier(m.Groups["view_name"].Value)));
                    r.Add(new SqlViewStatementElement("ColumnList", m.Groups["columns"].Value));
                    r.Add(new SqlViewStatementElement("ViewAttributes", m.Groups["view_attributes"].Value));
                    r.Add(new SqlViewStatementElement("SelectStatement", m.Groups["sql"].Value));
                    return r;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the pretty-printed SELECT body of a view or materialized view, or an empty
        /// string when the connection is closed, no name is given, or the query fails.
        /// </summary>
        internal override string GetViewDefinition(string viewSchema, string viewName)
		{
            try
            {
                // Without a schema the user's default schema is used.
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open || string.IsNullOrEmpty(viewName))
                    return string.Empty;
                if (string.IsNullOrEmpty(viewSchema))
                    viewSchema = _userDefaultSchema;
                using (var command = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null) command.Transaction = _dbTransaction;
                    command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                    // The qualified name is sent as a parameter and cast to regclass inside
                    // PostgreSQL, so the name is resolved by the server. An unknown view makes the
                    // cast fail, and the catch turns that into an empty string.
                    command.CommandText = $"SELECT pg_get_viewdef(({ParameterName("qualTable")}::regclass)::oid,true)";
                    command.Parameters.Add(
                        new NpgsqlParameter(ParameterName("qualTable"), QualifyTableName(viewSchema, viewName, true)));
                    var r = command.ExecuteScalar();
                    // A NULL or missing scalar also gives an empty string, so callers only ever
                    // need to test for empty.
                    return (r is DBNull || r == null) ? string.Empty : r.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
		}

        /// <summary>
        /// Returns true only when the object can be edited and the current user holds every needed
        /// privilege. reason receives the explanation. The result is true only if reason is still
        /// null or empty at the end, so callers must pass it in empty.
        /// </summary>
        internal override bool IsUpdatable(string schemaName, string objectName, ref string reason)
        {
            try
            {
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
                // An object not found as a table is treated as a view and must first pass the
                // updatability query below.
                bool isTable = ObjectExistsTransaction(ObjectTypes.Table, schemaName, objectName);
                using (var command = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null) command.Transaction = _dbTransaction;
                    command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                    #region Is updatable
                    if (!isTable)
                    {
                        var ruleObjectName = UnquoteIdentifier(objectName).Replace("'", "''");
                        // cte lists the relations the view's rewrite rule depends on; exactly one
                        // such relation counts as updatable. Otherwise cte2 counts how many of
                        // INSERT, UPDATE and DELETE are covered by an INSTEAD OF trigger or a DO
                        // INSTEAD rule, and all three (n = 3) are required. The unquoted name is
                        // interpolated into the rule regex with its quotes doubled.
                        command.CommandText =
                            $@"WITH cte AS (SELECT DISTINCT nv.nspname,v.relname,nt.nspname,t.relname FROM pg_namespace nv,pg_class v,pg_depend dv,pg_depend dt,pg_class t,pg_namespace nt WHERE nv.oid = v.relnamespace AND v.relkind IN ('v','m') AND v.oid = dv.refobjid AND dv.refclassid = ('pg_class'::regclass)::oid AND dv.classid = ('pg_rewrite'::regclass)::oid AND dv.deptype = 'i' AND dv.objid = dt.objid AND dv.refobjid <> dt.refobjid AND dt.classid = ('pg_rewrite'::regclass)::oid AND dt.refclassid = ('pg_class'::regclass)::oid AND dt.refobjid = t.oid AND t.relnamespace = nt.oid AND t.relkind = ANY(ARRAY['r','v','m','f']) AND nv.nspname = {ParameterName("schemaName")} AND v.relname = {ParameterName("objectName")} ),ctet AS (SELECT pg_get_triggerdef(t.oid, false) as tdef FROM pg_trigger t JOIN pg_class c ON t.tgrelid = c.oid JOIN pg_namespace nsp ON c.relnamespace = nsp.oid WHERE nsp.nspname = {ParameterName("schemaName")} AND c.relname = {ParameterName("objectName")}),cter AS (SELECT pg_get_ruledef(r.oid, false) AS rdef FROM pg_rewrite r JOIN pg_class c ON r.ev_class = c.oid JOIN pg_namespace nsp ON c.relnamespace = nsp.oid WHERE nsp.nspname = {ParameterName("schemaName")} AND c.relname = {ParameterName("objectName")}),ctetsum AS (SELECT sum(CASE WHEN tdef ~* 'INSTEAD\s+OF\s+(.+)*(OR\s+)*INSERT\s' THEN 1 ELSE 0 END) AS ni,sum(CASE WHEN tdef ~* 'INSTEAD\s+OF\s+(.+)*(OR\s+)*UPDATE\s' THEN 1 ELSE 0 END) AS nu,sum(CASE WHEN tdef ~* 'INSTEAD\s+OF\s+(.+)*(OR\s+)*DELETE\s' THEN 1 ELSE 0 END) AS nd FROM ctet),ctersum AS (SELECT SUM(CASE WHEN rdef ~* 'ON\s+INSERT\s+TO\s+{ruleObjectName}\s+(WHERE.+)*DO\s+INSTEAD\s*\(*' THEN 1 ELSE 0 END) AS ni,sum(CASE WHEN rdef ~* 'ON\s+UPDATE\s+TO\s+{ruleObjectName}\s+(WHERE.+)*DO\s+INSTEAD\s*\(*' THEN 1 ELSE 0 END) AS nu,sum(CASE WHEN rdef ~* 'ON\s+DELETE\s+TO\s+{ruleObjectName}\s+(WHERE.+)*DO\s+INSTEAD\s*\(*' THEN 1 ELSE 0 END) AS nd FROM cter),cte2 AS (SELECT CASE WHEN coalesce(ctetsum.ni, 0) + coalesce(ctersum.ni, 0) > 0 THEN 1 ELSE 0 END + CASE WHEN coalesce(ctetsum.nu, 0) + coalesce(ctersum.nu, 0) > 0 THEN 1 ELSE 0 END + CASE WHEN coalesce(ctetsum.nd, 0) + coalesce(ctersum.nd, 0) > 0 THEN 1 ELSE 0 END AS n FROM ctetsum,ctersum) SELECT (SELECT CASE WHEN count(*) = 1 THEN true ELSE false END FROM cte) OR (SELECT n = 3 FROM cte2) AS is_updatable";
                        command.Parameters.Add(new NpgsqlParameter(ParameterName("schemaName"), schemaName));
                        command.Parameters.Add(new NpgsqlParameter(ParameterName("objectName"), objectName));
                        var r = command.ExecuteScalar();
                        // A false or NULL result stops here with a "not updatable" reason before
                        // any privilege is checked.
                        if (r.Equals(DBNull.Value) || r == null || !((bool)r))
                        {
                            reason = $"View {QualifyTableName(schemaName, objectName, true)} is not updatable.";
                            return false;
                        }
                    }
                    #endregion
                    #region Privileges
                    /*We could use has_any_column_privilege to see if they have update/insert privilege on any column 
                    but with boolean OR logic, which would imply that if insert is false, but update is true, 
                    then they could do an insert with default null/none values; that would be a security flaw. 
                    Need to just check all columns have both update/insert privileges.*/
                    command.CommandText =
                        $@"WITH cte AS (SELECT n.nspname || '.' || c.relname AS objname,has_table_privilege(quote_ident(n.nspname) || '.' || quote_ident(c.relname),'update') AS can_update,has_table_privilege(quote_ident(n.nspname) || '.' || quote_ident(c.relname),'insert') AS can_insert,has_table_privilege(quote_ident(n.nspname) || '.' || quote_ident(c.relname),'delete') AS can_delete,0 AS attnum FROM  pg_class c JOIN pg_namespace n ON c.relnamespace = n.oid WHERE n.nspname = {ParameterName("schemaName")} AND c.relname = {ParameterName("objectName")} UNION SELECT a.attname AS objname,has_column_privilege(quote_ident(n.nspname) || '.' || quote_ident(c.relname),a.attname,'update') AS can_update,has_column_privilege(quote_ident(n.nspname) || '.' || quote_ident(c.relname),a.attname,'insert') AS can_insert,false AS can_delete,a.attnum FROM pg_attribute a JOIN pg_class c ON a.attrelid = c.oid JOIN pg_namespace n ON c.relnamespace = n.oid WHERE a.attnum > 0 AND NOT a.attisdropped AND n.nspname = {ParameterName("schemaName")} AND c.relname = {ParameterName("objectName")}) SELECT objname,can_update,can_insert,can_delete,attnum FROM cte WHERE NOT can_update OR NOT can_insert OR (attnum = 0 AND NOT can_delete) ORDER BY attnum";
                    // The privilege query returns one row for the object itself (attnum 0, with
                    // table UPDATE/INSERT/DELETE) and one per live column (attnum > 0, not
                    // dropped, with UPDATE/INSERT). Only rows that lack something come back,
                    // ordered so the table row comes first.
                    command.Parameters.Add(new NpgsqlParameter(ParameterName("schemaName"), schemaName));
                    command.Parameters.Add(new NpgsqlParameter(ParameterName("objectName"), objectName));
                    var da = new NpgsqlDataAdapter(command);
                    var dt = new DataTable();
                    da.Fill(dt);
                    var missingPrivileges = new List<string>();
                    // DELETE is only judged on the attnum 0 row, because column rows always carry
                    // false for can_delete.
                    foreach (DataRow row in dt.Rows)
                    {
                        if (!row.Field<bool>("can_update"))
                            missingPrivileges.Add($"UPDATE\t{row.Field<string>("objname")}");
                        if (!row.Field<bool>("can_insert"))
                            missingPrivileges.Add($"INSERT\t{row.Field<string>("objname")}");
                        if (row.Field<int>("attnum") == 0 && !row.Field<bool>("can_delete"))
                            missingPrivileges.Add($"DELETE\t{row.Field<string>("objname")}");
                    }
                    da.Dispose();
                    // Example: missing DELETE on the table and INSERT on column geom gives two
                    // entries, "DELETE\t<schema.table>" and "INSERT\tgeom", and the plural
                    // "permissions" in the header.
                    if (missingPrivileges.Count > 0)
                        reason = missingPrivileges
                            .Aggregate(
                                new StringBuilder(
                                    $"You do not have the following permission{(missingPrivileges.Count > 1 ? "s" : string.Empty)}"),
                                (sb, s) => sb.AppendLine(s))
                            .ToString();
                    #endregion
                }
                // When no privilege was missing, reason is untouched and the result is true.
                return string.IsNullOrEmpty(reason);
            }
            catch
            {
                // Inside an open transaction the error is rethrown to the caller; outside one the
                // method just reports false.
                if (_dbTransaction != null) throw;
                return false;
            }
        }

        /// <summary>
        /// Predicate that matches an element whose Name equals the shared field _viewElementName
        /// (ordinal, case-sensitive). Its result depends on what that field holds when it is
        /// called.
        /// </summary>
        private bool FindSqlViewStatementElementByName(SqlViewStatementElement viewStatementElement)
        {
            return viewStatementElement.Name.Equals(_viewElementName);
        }
        #endregion
        #region Editing
        /// <summary>
        /// Must run on the same connection as the later BulkUpdate call, because the tables are
        /// session temporary tables and BulkUpdate reads from them. A closed connection gives three
        /// null names instead of an exception.
        /// </summary>
        internal override void CreateBulkUpdateTables(DbFeatureClass dbFClass, out string insertTmpTable, out string updateTmpTable, out string deleteTmpTable)
        {
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                {
                    insertTmpTable = updateTmpTable = deleteTmpTable = null;
                    return;
                }
                                
                //Abstract instantiation of the DbParameters - do not remove
                new DbParametersPgsql(this, dbFClass);

                using (var command = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null) command.Transaction = _dbTransaction;
                    command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                    var tableName = QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
                    // LIKE gives each temporary table the same columns as the target table, so the
                    // same field list can be selected from them and inserted into the target.
                    var sql = "CREATE TEMPORARY TABLE {0}(LIKE " + tableName + ")";
                    // A "N"-format GUID is 32 hex digits without dashes. One GUID per call keeps
                    // the names unique, and the three tables differ only by their _ins, _upd and
                    // _del suffixes.
                    var random = Guid.NewGuid().ToString("N");
                    insertTmpTable = QuoteIdentifier("temp_" + random + "_ins");
                    updateTmpTable = QuoteIdentifier("temp_" + random + "_upd");
                    deleteTmpTable = QuoteIdentifier("temp_" + random + "_del");
                    command.CommandText = string.Format(sql, insertTmpTable);
                    command.ExecuteNonQuery();
                    command.CommandText = string.Format(sql, updateTmpTable);
                    command.ExecuteNonQuery();
                    command.CommandText = string.Format(sql, deleteTmpTable);
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                throw;
            }
        }

        internal override void BulkUpdate(DbFeatureClass dbFClass, string insertTmpTable, string updateTmpTable, string deleteTmpTable, IFeature feature,
            string esriLengthField, string esriAreaField, bool unlockFeatures, bool insertLastEditedBy, bool insertLastEditedDate)
        {
            // The original state is kept so the finally block closes the connection only if this
            // method opened it.
            var connectionState = _dbConnection.State;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    _dbConnection.Open();
                using (var command = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null) command.Transaction = _dbTransaction;
                    command.CommandTimeout = Properties.Settings.Default.CommandTimeout;

                    #region Exclude code + view table analysis
                    var pQualifiedTableName = ParameterName("qualifiedTableName");
                    var pTableSchema = ParameterName("tableSchema");
                    var pTableName = ParameterName("tableName");
                    /*Use 'pg_get_serial_sequence' to filter out serial/autoincrement columns*/
                    command.CommandText =
                            $"WITH {InformationSchemaColumnsCte},{InformationSchemaViewTableUsageCte} SELECT col.column_name FROM col WHERE (pg_get_serial_sequence({pQualifiedTableName},col.column_name) IS NOT NULL OR NOT has_column_privilege(current_user,{pQualifiedTableName},col.column_name,'UPDATE,INSERT') OR col.is_updatable != 'YES') AND col.table_schema = {pTableSchema} AND col.table_name = {pTableName} UNION SELECT kcu.column_name FROM information_schema.key_column_usage kcu JOIN information_schema.table_constraints t ON kcu.table_schema = t.table_schema AND kcu.table_name = t.table_name AND t.constraint_name = kcu.constraint_name WHERE t.constraint_type = 'PRIMARY KEY' AND (kcu.table_schema = {pTableSchema} AND kcu.table_name = {pTableName} OR kcu.table_schema || '.' || kcu.table_name IN (WITH {InformationSchemaViewTableUsageCte} SELECT table_schema || '.' || table_name FROM vtu WHERE vtu.view_schema = {pTableSchema} AND vtu.view_name = {pTableName} ))";
                    // The exclusion query collects columns that must not be written: serial
                    // columns, columns failing the UPDATE,INSERT privilege check, non-updatable
                    // columns, and primary key columns of the table or of the tables a view is
                    // built on.
                    command.Parameters.AddWithValue(pQualifiedTableName,
                        QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true));
                    command.Parameters.AddWithValue(pTableSchema, dbFClass.DataSourceSchema);
                    command.Parameters.AddWithValue(pTableName, dbFClass.DataSource);
                    string[] exclude = null;
                    using (var dr = command.ExecuteReader())
                    {
                        var exc = new List<string>();
                        while (dr.Read())
                        {
                            exc.Add(dr.GetString(0));
                        }
                        exclude = exc.ToArray();
                    }
                    #endregion

                    #region Parameterized commands
                    // The helper is called for its effect on dbParams, which Fields and
                    // BulkUpdateFields use below.
                    DbParametersPgsql dbParams = new DbParametersPgsql(this, dbFClass);
                    AddParametersToFeatureCommand(command, dbParams, dbFClass, feature, false, null, 
                        esriLengthField, esriAreaField, insertLastEditedBy, insertLastEditedDate);
                    #endregion Parameterized commands
                    // The statements below take their values from the temporary tables, so the
                    // parameters added by the helper are not needed and are cleared.
                    command.Parameters.Clear();

                    var table = QuoteIdentifier(dbFClass.DataSourceSchema) + "." + QuoteIdentifier(dbFClass.DataSource);
                    var fields = dbParams.Fields(exclude);

                    // When unlocking, the lock column is set to NULL in the UPDATE; otherwise it
                    // is left out of the SET list entirely, so existing locks stay.
                    var unlockField = string.Empty;
                    if (unlockFeatures)
                        unlockField = string.Format(",{0}=NULL", QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn)));

                    // Deletes run first and match on the id column alone.
                    command.CommandText = "DELETE FROM " + table + " WHERE " + QuoteIdentifier(dbFClass.IdColumn) +
                                          " IN (SELECT " + QuoteIdentifier(dbFClass.IdColumn) + " FROM " + deleteTmpTable +
                                          ")";
                    command.ExecuteNonQuery();

                    // The regex removes a ", <lock column> = x.<lock column>" assignment (any
                    // one-letter alias) from the SET list. Example: "\"a\"=u.\"a\",
                    // \"lock\"=u.\"lock\"" becomes "\"a\"=u.\"a\"", and ",\"lock\"=NULL" is
                    // appended when unlocking.
                    var updateSet = dbParams.BulkUpdateFields(exclude);
                    command.CommandText = string.Format(@"UPDATE {0} SET {1} FROM {2} AS u WHERE u.{3} = {0}.{3}",
                        table,
                        (System.Text.RegularExpressions.Regex.Replace(updateSet,
                            @",\s*" + System.Text.RegularExpressions.Regex.Escape(QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn))) +
                            @"\s*=\s*\w\." + System.Text.RegularExpressions.Regex.Escape(QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn))),
                            string.Empty) + unlockField),
                        updateTmpTable,
                        QuoteIdentifier(dbFClass.IdColumn));
                    command.ExecuteNonQuery();

                    // New rows are copied across with the same column list, excluded columns left
                    // out.
                    command.CommandText = "INSERT INTO " + table + " (" + fields + ") SELECT " + fields + " FROM " + insertTmpTable;
                    command.ExecuteNonQuery();

                    // Update rows whose id is no longer in the target are inserted instead.
                    // Because the delete ran first, an id in both the delete and update tables
                    // ends up inserted again.
                    command.CommandText = "INSERT INTO " + table + " (" + fields + ") SELECT " + fields + " FROM " + 
                      updateTmpTable + " AS u WHERE u." + QuoteIdentifier(dbFClass.IdColumn) + 
                      " NOT IN (SELECT " + QuoteIdentifier(dbFClass.IdColumn) + " FROM " + table + ")";
                    command.ExecuteNonQuery();

                    // The drops are reached only when every statement above succeeds; after an
                    // exception the temporary tables remain until the session ends.
                    command.CommandText = "DROP TABLE " + insertTmpTable;
                    command.ExecuteNonQuery();
                    command.CommandText = "DROP TABLE " + updateTmpTable;
                    command.ExecuteNonQuery();
                    command.CommandText = "DROP TABLE " + deleteTmpTable;
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // A connection that was already open before the call stays open, even after an
                // error.
                if (connectionState == ConnectionState.Closed)
                    _dbConnection.Close();
            }
        }

        /// <summary>
        /// Caches a column-name-to-converter map in DbFeatureClassFields for one (schema, table)
        /// pair, stored in _updateDbFClass. The map is rebuilt only when a different feature class
        /// is passed.
        /// </summary>
        private void GetUpdateFields(DbFeatureClass dbFClass)
        {
            var key = new KeyValuePair<string, string>(
                dbFClass.DataSourceSchema, dbFClass.DataSource);

            if (!key.Equals(_updateDbFClass))
            {
                Func<object, object> fn = null;
                // Only columns whose DATA_TYPE has an entry in _typeDict are kept. fn is shared
                // between the Where and the next Select. This works because each row goes through
                // Where and then Select before the next row is read, and ToDictionary stores the
                // delegate at that moment. A repeated column name makes ToDictionary throw.
                DbFeatureClassFields = GetColumns(dbFClass.DataSourceSchema, dbFClass.DataSource).AsEnumerable()
                    .Select(r =>
                        new
                        {
                            r,
                            dt = r.Field<string>("DATA_TYPE")
                        })
                    .Where(a => _typeDict.TryGetValue(a.dt, out fn))
                    .Select(a => new KeyValuePair<string, Func<object, object>>(a.r.Field<string>("COLUMN_NAME"), fn))
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                _updateDbFClass = new KeyValuePair<string, string>(dbFClass.DataSourceSchema, dbFClass.DataSource);
            }
        }

        /// <summary>
        /// Insert feature into database table
        /// </summary>
        /// <param name="tableName">Only use if not instantiating the full qualified table name&nbsp;(<b><i>'schema'.'table'</i></b>)</param>
        internal override void InsertFeature(DbFeatureClass dbFClass, string tableName, IFeature feature, 
            bool insertPk, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEdeditedBy, bool insertLastEditedDate)
        {
            // Unlike BulkUpdate, this method does not open the connection itself; a closed or
            // missing connection is an error.
            try
            {
                if (_dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    throw new Exception("Database connection is not open");
                // Refreshes the converter map before the helper builds parameters for this feature
                // class.
                GetUpdateFields(dbFClass);
                using (var command = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null) command.Transaction = _dbTransaction;
                    command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                    var dbParams = new DbParametersPgsql(this, dbFClass);
                    // When no key value is given, the feature's OID is used (by the helper when a
                    // key is to be inserted, so that it also names the attributes by field Name).
                    AddParametersToFeatureCommand(command, dbParams, dbFClass, feature, insertPk, insertPk ? pkVal : pkVal ?? feature.OID, 
                        esriLengthField, esriAreaField, insertLastEdeditedBy, insertLastEditedDate);
                    // An explicit tableName is used as given, so it must already be qualified and
                    // quoted.
                    if (string.IsNullOrEmpty(tableName))
                        tableName = QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
                    // No columns are excluded here, so every field known to dbParams is inserted
                    // with its parameter.
                    command.CommandText = "INSERT INTO " + tableName + " (" + dbParams.Fields(null) + ") VALUES (" +
                                          dbParams.InsertFields(null) + ")";
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                throw;
            }
        }
        #endregion
        #endregion
    }
}

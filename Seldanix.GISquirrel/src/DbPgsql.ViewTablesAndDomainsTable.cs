/*
 * Reads PostgreSQL catalog and information-schema data for views, and creates and maintains the
 * domains table, its delete trigger and coded-value lookup tables. The view methods take an
 * optional command, open the connection only when it is closed, and close it again only if they
 * opened it. For key columns, the first query's rows are either recorded or turn into a UNION
 * query over the tables they name, and this repeats until a pass queues no table. The
 * domains-table methods join the shared _dbTransaction when one exists, and otherwise start and
 * finish their own. The trigger they install drops lookup tables when domain rows are deleted.
 */
using Seldanix.GISquirrel.Properties;
using ESRI.ArcGIS.Geodatabase;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Seldanix.GISquirrel
{
    internal partial class DbPgsql : DbBaseClass
    {
        #region protected methods

        /// <summary>
        /// Gets the base tables (tables referenced or defined in a view's definition).
        /// </summary>
        /// <remarks>The default schema of the view where two part table names are used is the PostgreSQL default schema "public"
        /// e.g. in the view definition "SELECT f1,f2 FROM view1", "view1" will be returned with TableSchema property set to "public"
        /// and TableName property set to "view1". A two part table name in the above example, i.e! "schema2.table1" would return
        /// TableSchema "schema2" and TableName "table1". A three part table name, i.e. "db3.schema3.schema4.table4" would return
        /// TableCatalog "db3", TableSchema "schema4" and TableName "table4".</remarks>
        /// <param name="dbFClass">DbFeatureClass for the view (simple view or not).</param>
        /// <param name="cmd">IDbCommand object to use for querying the data source( may be null).</param>
        /// <returns>Tables referenced or defined in the PostgreSQL view's definition (empty list if none or an error occurs).</returns>
        protected override List<TableInfo> GetViewTables(DbFeatureClass dbFClass, ref IDbCommand cmd) {

            // Starts empty and stays empty when there is no connection, so callers always get a
            // list back.
            var ti = new List<TableInfo>();

            if(_dbConnection != null) {

                if(cmd == null) {

                    // The new command goes back to the caller through the ref parameter, so later
                    // calls can reuse it and the caller owns its disposal.
                    cmd = _dbConnection.CreateCommand();

                }

                // The starting state decides in the finally block whether this method must close
                // the connection again.
                var cnInitialState = cmd.Connection.State;

                try {

                    // ConnectionState is a flags enum, so the Open bit is masked out instead of
                    // comparing the whole value.
                    if((cnInitialState & ConnectionState.Open) != ConnectionState.Open) {
                        cmd.Connection.Open();
                    }

                    if(cmd.Connection.State == ConnectionState.Open) {

                        var viewSchemaParam = new NpgsqlParameter(ParameterName("Schema"), dbFClass.DataSourceSchema);
                        var viewNameParam = new NpgsqlParameter(ParameterName("table"), dbFClass.DataSource);
                        // View schema and name are bound as Npgsql parameters. The CTE text
                        // supplies the vtu source that is filtered here.
                        cmd.CommandText = $@"WITH {InformationSchemaViewTableUsageCte} SELECT vtu.table_catalog,vtu.table_schema,vtu.table_name FROM vtu WHERE view_schema = {viewSchemaParam.ParameterName} AND view_name = {viewNameParam.ParameterName}";

                        // A reused command may still carry parameters from an earlier call, and
                        // those would clash with the two added below.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(viewSchemaParam);
                        cmd.Parameters.Add(viewNameParam);

                        using(var reader = cmd.ExecuteReader()) {
                            while(reader.Read()) {
                                // Each result row becomes one TableInfo in reader order. Duplicate
                                // rows are not merged here.
                                ti.Add(new TableInfo {
                                    TableCatalog = reader.GetString(0), // catalog
                                    TableSchema = reader.GetString(1), // schema
                                    TableName = reader.GetString(2) // table name
                                });
                            }
                        }

                    }

                } catch {
                    // Any failure throws away the rows already read, so the caller never gets a
                    // partial list.
                    ti?.Clear();
                } finally {
                    // Only a connection opened here is closed again.
                    if((cnInitialState & ConnectionState.Open) != ConnectionState.Open && cmd.Connection.State == ConnectionState.Open) {
                        // A connection the caller had open is left open.
                        cmd.Connection.Close();
                    }
                }

            }

            return ti;

        }

        protected override Dictionary<TableInfo, Dictionary<string, int>> GetViewKeyColumns(DbFeatureClass dbFClass, IDbCommand cmd) {
            // Passes a local copy of the command by ref, so a command created inside is not handed
            // back to this caller.
            return GetViewKeyColumns(dbFClass, ref cmd);
        }

        /// <summary>
        /// Returns PostgreSQL table integer key columns with a primary or unique single column index.
        /// </summary>
        /// <remarks>The resultant Dictionary contains the following:
        /// Key - A TableInfo instance (including table catalog, schema and table names).
        /// Value - A Dictionary array with the following:
        /// Key (String) - The integer column name.
        /// Value (integer) - The key ordering value: 1-Primary or 2-Unique.</remarks>
        /// <param name="dbFClass"></param>
        /// <param name="cmd"></param>
        /// <returns>PostgreSQL table integer key column information for all tables referenced in the definition of a PostgreSQL view.</returns>
        protected override Dictionary<TableInfo, Dictionary<string, int>> GetViewKeyColumns(DbFeatureClass dbFClass, ref IDbCommand cmd) {

            // The comparer ignores case, so names that differ only by case map to one dictionary
            // entry.
            var keyCols = new Dictionary<TableInfo, Dictionary<string, int>>(new TableInfoTableEqualityComparer(StringComparison.InvariantCultureIgnoreCase));

            if(_dbConnection != null) {

                if(cmd == null) {

                    cmd = _dbConnection.CreateCommand();

                }

                var cnInitialState = cmd.Connection.State;

                try {

                    if((cnInitialState & ConnectionState.Open) != ConnectionState.Open) {
                        cmd.Connection.Open();
                    }

                    if(cmd.Connection.State == ConnectionState.Open) {

                        // Retrieve indexing information for PostgreSQL integer columns from tables referenced in view
                        string cteSql = $@"WITH {InformationSchemaViewColumnUsageCte} SELECT CASE WHEN ix.indisprimary THEN 1 WHEN ix.indisunique THEN 2 ELSE 3 END AS index_type,vcu.table_catalog,vcu.table_schema,vcu.table_name,vcu.column_name FROM vcu JOIN pg_namespace n ON vcu.table_schema = n.nspname JOIN pg_class c ON n.oid = c.relnamespace AND vcu.table_name = c.relname JOIN pg_attribute a ON c.oid = a.attrelid AND vcu.column_name = a.attname JOIN pg_type t ON a.atttypid = t.oid LEFT JOIN pg_index ix ON c.oid = ix.indrelid AND ix.indnatts = 1 AND a.attnum = ANY(ix.indkey) WHERE t.typname IN ('int4','int8','serial','bigserial') AND vcu.view_schema = '{{0}}' AND vcu.view_name = '{{1}}'";
                        // In the interpolated cteSql, '{{0}}' becomes '{0}', which string.Format
                        // fills with the view schema and name after doubling single quotes (O'Hara
                        // becomes O''Hara). cteSql stays unformatted so nested tables can reuse
                        // it. The ORDER BY lists primary-key rows before unique rows.
                        cmd.CommandText = $@"{string.Format(cteSql, dbFClass.DataSourceSchema?.Replace("'", "''"), dbFClass.DataSource?.Replace("'", "''"))} ORDER BY vcu.table_schema,vcu.table_name,CASE WHEN ix.indisprimary THEN 0 WHEN ix.indisunique THEN 1 ELSE 2 END";

                        // Nothing is bound by name here. Values are inlined into the SQL text, so
                        // leftover parameters are cleared.
                        cmd.Parameters.Clear();
                        // Each build call runs the current CommandText and then replaces it with a
                        // follow-up query, or with an empty string. The loop ends once no more
                        // tables are queued.
                        while(!string.IsNullOrEmpty(cmd.CommandText)) {
                            GetViewKeyColumnsBuildMetadataStatement(cteSql, cmd, keyCols);
                            if(!string.IsNullOrEmpty(cmd.CommandText)) {
                                GetViewKeyColumnsBuildMetadataStatement(cteSql, cmd, keyCols);
                            }
                        }

                    }

                } catch { } finally {
                    // Only a connection opened here is closed again.
                    if((cnInitialState & ConnectionState.Open) != ConnectionState.Open && cmd.Connection.State == ConnectionState.Open) {
                        cmd.Connection.Close();
                    }
                }

            }

            // On an error the catch keeps any entries already added, so the result may hold only
            // the tables reached before the failure.
            return keyCols;

        }

        /// <summary>
        /// Runs the command's current query and adds integer columns that have a primary (1) or
        /// unique (2) single-column index to keyCols. It queues tables that returned only unindexed
        /// rows (3) for a new pass, in which tableInfoSql treats them as views. It then stores
        /// either the follow-up UNION query or an empty string in cmd.CommandText.
        /// </summary>
        private void GetViewKeyColumnsBuildMetadataStatement(string tableInfoSql, IDbCommand cmd, Dictionary<TableInfo, Dictionary<string, int>> keyCols) {

            // If any precondition fails, CommandText is left unchanged.
            if(cmd != null && cmd.Connection != null && cmd.Connection.State == ConnectionState.Open && !string.IsNullOrEmpty(tableInfoSql) && keyCols != null) {

                var cteOrder = new StringBuilder();
                // The set is local to one pass, so a table is queued at most once per pass but may
                // be queued again in a later pass.
                var metadataRetrieved = new HashSet<TableInfo>(new TableInfoTableEqualityComparer(StringComparison.InvariantCultureIgnoreCase));
                using(var reader = cmd.ExecuteReader()) {

                    while(reader.Read()) {

                        var ti = new TableInfo {
                            TableCatalog = reader["table_catalog"].ToString(), // catalog
                            TableSchema = reader["table_schema"].ToString(), // schema
                            TableName = reader["table_name"].ToString() // table name
                        };

                        // A NULL index_type (no matching pg_index row) is treated as 3, meaning
                        // not usable as a key.
                        var idxType = reader.IsDBNull(0) ? 3 : reader.GetInt32(0);
                        // Only values 1 and 2 are recorded. The column name maps to 1 for primary
                        // or 2 for unique.
                        if(idxType < 3) {

                            if(keyCols.ContainsKey(ti)) {
                                keyCols[ti].Add(reader["column_name"].ToString(), idxType);
                            } else {
                                keyCols.Add(ti, new Dictionary<string, int> {{reader["column_name"].ToString(), idxType}});
                            }

                        } else {

                            // The table name is placed in tableInfoSql's view_schema/view_name
                            // slots, so if it is itself a view, its base tables are examined in
                            // the next pass.
                            if(!metadataRetrieved.Contains(ti)) {
                                metadataRetrieved.Add(ti);
                                // For example, tables s.a and s.b produce " UNION <sql for s.a>
                                // UNION <sql for s.b>".
                                cteOrder.AppendFormat(" UNION {0}", string.Format(tableInfoSql, ti.TableSchema.Replace("'", "''"), ti.TableName.Replace("'", "''")));
                            }

                        }

                    }

                    if(!reader.IsClosed) {
                        reader.Close();
                    }

                    // " UNION " is seven characters. Removing them strips the leading separator,
                    // and the remaining parts are wrapped in a CTE ordered so primary rows come
                    // before unique and unindexed ones.
                    if(cteOrder.Length > 7) {
                        cmd.CommandText = cteOrder.Remove(0, 7).Insert(0, "WITH cte AS (").Append(") SELECT * FROM cte ORDER BY table_schema,table_name,index_type").ToString();
                    } else {
                        // An empty command text is the signal that stops the caller's loop.
                        cmd.CommandText = string.Empty;
                    }
                }
            }

        }

        /// <summary>
        /// Returns whether a table named arcsquirrelDomains exists in the PostgreSQL database or not.
        /// </summary>
        /// <remarks>An existing table is brought up to date with the current table layout.</remarks>
        /// <returns>True if a table named arcsquirrelDomains exists in the domains table schema, false otherwise.</returns>
        internal override bool HasDomainsTable() {
            // When the table exists, it is brought up to date before true is returned.
            if(ObjectExistsTransaction(ObjectTypes.Both, DomainsTableSchema, DomainsTableName)) {
                // Passing false skips the second existence check, because ObjectExistsTransaction
                // has just confirmed the table exists.
                UpdateDomainsTableSchema(false, null);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates a new PostgreSQL domain table in the DomainsTableSchema schema.
        /// </summary>
        internal override void CreateDomainsTable() {

            // Nothing is created when the connection is null or not already open. The method never
            // opens the connection itself.
            if(_dbConnection != null) {
                var cnInitialState = _dbConnection.State;
                try {

                    if((cnInitialState & ConnectionState.Open) == ConnectionState.Open) {

                        // Set up a transaction if none is active
                        var autoTrans = false;
                        if(_dbTransaction == null) {
                            // autoTrans records that this method owns the transaction, so only
                            // then does it commit or roll back and clear the shared field.
                            _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);
                            autoTrans = true;
                        }

                        using(var cmd = _dbConnection.CreateCommand()) {

                            cmd.Transaction = _dbTransaction;
                            cmd.CommandTimeout = Settings.Default.CommandTimeout;

                            try {

                                // Look up the type of the feature class name column
                                var schemaParam = ParameterName("schemaName");
                                var tableParam = ParameterName("tableName");
                                var columnParam = ParameterName("columnName");
                                // Looks up the catalog type and attlen of the feature class name
                                // column, so the domains table's foreign-key column can be
                                // declared with a matching type.
                                cmd.CommandText = $@"SELECT t.typname,a.attlen FROM pg_attribute a JOIN pg_class c ON a.attrelid = c.oid JOIN pg_namespace n ON c.relnamespace = n.oid JOIN pg_type t ON a.atttypid = t.oid WHERE n.nspname = {schemaParam} AND c.relname = {tableParam} AND a.attname = {columnParam}";
                                cmd.Parameters.Add(new NpgsqlParameter(schemaParam, UnquoteIdentifier(FeatureClassTableSchema)));
                                cmd.Parameters.Add(new NpgsqlParameter(tableParam, UnquoteIdentifier(FeatureClassTableName)));
                                cmd.Parameters.Add(new NpgsqlParameter(columnParam, UnquoteIdentifier(_featureClassNameColumn)));

                                var fcInfo = new DataTable();
                                // ReSharper disable once UseObjectOrCollectionInitializer
                                var da = new NpgsqlDataAdapter(cmd);
                                da.Fill(fcInfo);

                                // Starting value only. Both branches below overwrite it.
                                var featureClassNameCharType = $@"{QuoteIdentifier(_textFieldTypeReplaceLengthRegex.Replace(TextFieldType, string.Empty))}(128)";
                                if(fcInfo.Rows.Count == 1) {
                                    var fcInfoRow = fcInfo.Rows[0];
                                    // A NULL attlen is treated as -1, and -1 means no length is
                                    // appended.
                                    var fieldLength = fcInfoRow[1].Equals(DBNull.Value) ? -1 : Convert.ToInt32(fcInfoRow[1]);
                                    // For example, a row (varchar, -1) gives just the quoted type
                                    // name, while a row (int8, 8) gives the quoted name followed
                                    // by (8).
                                    featureClassNameCharType = fieldLength != -1 ? $@"{QuoteIdentifier(fcInfoRow[0].ToString())}({fieldLength})" : QuoteIdentifier(fcInfoRow[0].ToString());
                                } else {
                                    // With zero or several matching rows, the text type without a
                                    // length is used.
                                    featureClassNameCharType = QuoteIdentifier(_textFieldTypeReplaceLengthRegex.Replace(TextFieldType, string.Empty));
                                }

                                da.Dispose();
                                fcInfo.Dispose();

                                // The table name is quoted and qualified for the DDL. pkName
                                // supplies the base for every constraint name below.
                                var tableName = QualifyTableName(DomainsTableSchema, _domainsTableName, true);
                                var pkName = $@"{DomainsTableSchema}_arcsquirreldomains";
                                var fcTableName = QualifyTableName(FeatureClassTableSchema, _featureClassTableName, true);
                                var textPostgresqlType = QuoteIdentifier(_textFieldTypeReplaceLengthRegex.Replace(TextFieldType, string.Empty));
                                // Nine columns are created. The primary key on feature class name
                                // plus column name allows one domain per field of a feature class.
                                cmd.CommandText = $@"CREATE TABLE {tableName} ({QuoteIdentifier(_domainFeatureClassNameColumn)} {featureClassNameCharType} NOT NULL," + $@"{QuoteIdentifier(_domainColumnNameColumn)} {textPostgresqlType}(20) NOT NULL," + $@"{QuoteIdentifier(_domainTypeColumn)} {textPostgresqlType}(20) NOT NULL," + $@"{QuoteIdentifier(_rangeDomainMinValueColumn)} {QuoteIdentifier("float8")} NULL," + $@"{QuoteIdentifier(_rangeDomainMaxValueColumn)} {QuoteIdentifier("float8")} NULL," + $@"{QuoteIdentifier(_lutSchemaColumn)} {textPostgresqlType}(128) NULL," + $@"{QuoteIdentifier(_lutNameColumn)} {textPostgresqlType}(128) NULL," + $@"{QuoteIdentifier(_domainSplitPolicyColumn)} {textPostgresqlType}(20) NOT NULL," + $@"{QuoteIdentifier(_domainMergePolicyColumn)} {textPostgresqlType}(20) NOT NULL," + $@"CONSTRAINT {QuoteIdentifier("pk_" + pkName)} PRIMARY KEY ({QuoteIdentifier(_domainFeatureClassNameColumn)},{QuoteIdentifier(_domainColumnNameColumn)}))";
                                cmd.ExecuteNonQuery();

                                // A coded-value row must name its lookup schema and table. A range
                                // row must leave both null and have min <= max.
                                cmd.CommandText = $@"ALTER TABLE {tableName} ADD CONSTRAINT {QuoteIdentifier("ck_" + pkName + "_domaintype")} CHECK (({QuoteIdentifier(_domainTypeColumn)} = '{EsriEnumValueToName(esriDomainType.esriDTCodedValue)}'::text AND {QuoteIdentifier(_lutSchemaColumn)} IS NOT NULL AND {QuoteIdentifier(_lutNameColumn)} IS NOT NULL) OR ({QuoteIdentifier(_domainTypeColumn)} = '{EsriEnumValueToName(esriDomainType.esriDTRange)}'::text AND {QuoteIdentifier(_lutSchemaColumn)} IS NULL AND {QuoteIdentifier(_lutNameColumn)} IS NULL AND {QuoteIdentifier(_rangeDomainMinValueColumn)} <= {QuoteIdentifier(_rangeDomainMaxValueColumn)}))";
                                cmd.ExecuteNonQuery();

                                // Split policies are limited to the values EsriEnumToList gives
                                // for esriSplitPolicyType. Merge policies are limited the same way
                                // below.
                                cmd.CommandText = $@"ALTER TABLE {tableName} ADD CONSTRAINT {QuoteIdentifier("ck_" + pkName + "_splitpolicy")} CHECK ({QuoteIdentifier(_domainSplitPolicyColumn)} IN ({EsriEnumToList<esriSplitPolicyType>()}))";
                                cmd.ExecuteNonQuery();

                                cmd.CommandText = $@"ALTER TABLE {tableName} ADD CONSTRAINT {QuoteIdentifier("ck_" + pkName + "_mergepolicy")} CHECK ({QuoteIdentifier(_domainMergePolicyColumn)} IN ({EsriEnumToList<esriMergePolicyType>()}))";
                                cmd.ExecuteNonQuery();

                                // Cascading means deleting or renaming a feature class row in the
                                // metadata table deletes or renames its domain rows, which in turn
                                // fires the delete trigger.
                                cmd.CommandText = $@"ALTER TABLE {tableName} ADD CONSTRAINT {QuoteIdentifier("fk_" + pkName + "_arcsquirrelmetadata")} FOREIGN KEY({QuoteIdentifier(_domainFeatureClassNameColumn)}) REFERENCES {fcTableName}({QuoteIdentifier(_featureClassNameColumn)}) ON DELETE CASCADE ON UPDATE CASCADE";
                                cmd.ExecuteNonQuery();

                                // Grant all permissions to public
                                cmd.CommandText = $@"GRANT SELECT,UPDATE,INSERT,DELETE ON {QualifyTableName(DomainsTableSchema, DomainsTableName, true)} TO {QuoteIdentifier("public")}";
                                // Grants data access on the domains table to every role.
                                cmd.ExecuteNonQuery();

                                // Create the table trigger and function
                                CreateDomainsTableTrigger(false, cmd);

                                // Commit transaction if we created it
                                if(autoTrans) {
                                    // The trigger is created inside the same transaction just
                                    // before this commit, so the table and its trigger are
                                    // committed together.
                                    _dbTransaction.Commit();
                                    _dbTransaction = null;
                                }

                            } catch {

                                // Rollback transaction if we created it
                                if(autoTrans) {
                                    // Rolling back undoes the CREATE TABLE and the constraints,
                                    // because PostgreSQL DDL is transactional. The exception is
                                    // then rethrown.
                                    _dbTransaction.Rollback();
                                    _dbTransaction = null;
                                }
                                throw;

                            }

                        }

                    }

                } catch {
                    throw;
                }
            }

        }

        private void DomainsTableTriggerName(out string triggerName, out string triggerFunction) {
            // The name is built from the unquoted schema and table names with a tr_ prefix and a
            // _del suffix, then quoted.
            triggerName = QuoteIdentifier("tr_" + DomainsTableSchema + "_" + DomainsTableName + "_del");
            // The function name is the trigger name with a leading tr_ replaced by trf_, matched
            // case-insensitively, and qualified in the domains schema.
            triggerFunction = QualifyTableName(DomainsTableSchema, Regex.Replace(triggerName, @"^tr_", "trf_", RegexOptions.IgnoreCase), true);
        }

        private void CreateDomainsTableTrigger(bool functionOnly = false, NpgsqlCommand cmd = null) {

            // When no command is passed in, this method creates and disposes its own. A passed
            // command has its parameters cleared, because the statements below inline all values.
            var autoCmd = cmd == null;
            // The starting state is captured before the open below, so the finally block knows
            // whether to close the connection.
            var cnInitialState = _dbConnection.State;

            if(autoCmd) {
                cmd = _dbConnection.CreateCommand();
            } else {
                cmd.Parameters.Clear();
            }

            if(_dbTransaction != null) {
                // Enlists the command in the shared transaction, so drop and create happen with
                // the caller's other statements.
                if(cmd.Transaction != _dbTransaction) {
                    cmd.Transaction = _dbTransaction;
                }
            }

            try {

                // Opens the connection only if it is closed. The finally block closes it only when
                // the starting state was Closed.
                if((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open) {
                    _dbConnection.Open();
                }

                // Drop trigger and corresponding function
                DomainsTableTriggerName(out string trName, out string trFunction);
                // The trigger is dropped before the function because the trigger depends on the
                // function.
                // The function alone is replaced in place, so the trigger that uses it stays.
                if(!functionOnly) {
                    // IF EXISTS lets this run on a table that has no trigger yet.
                    cmd.CommandText = $"DROP TRIGGER IF EXISTS {trName} ON {QualifyTableName(DomainsTableSchema, DomainsTableName, true)}";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = $"DROP FUNCTION IF EXISTS {trFunction}()";
                    cmd.ExecuteNonQuery();
                }

                // Create trigger function
                cmd.CommandText = $@"CREATE OR REPLACE FUNCTION {trFunction}()
RETURNS trigger AS
$BODY$
DECLARE
	r record;
BEGIN
	FOR r IN
		SELECT DISTINCT quote_ident(adl.{QuoteIdentifier(_lutSchemaColumn)}) || '.' || quote_ident(adl.{QuoteIdentifier(_lutNameColumn)}) AS drop_lut
		FROM {QualifyTableName(DomainsTableSchema, DomainsTableName, true)} adl
			JOIN pg_namespace n ON adl.{QuoteIdentifier(_lutSchemaColumn)} = n.nspname
			JOIN pg_class c ON adl.{QuoteIdentifier(_lutNameColumn)} = c.relname AND n.oid = c.relnamespace
			LEFT JOIN {QualifyTableName(DomainsTableSchema, DomainsTableName, true)} adr
				ON adl.{QuoteIdentifier(_lutSchemaColumn)} = adr.{QuoteIdentifier(_lutSchemaColumn)}
					AND adl.{QuoteIdentifier(_lutNameColumn)} = adr.{QuoteIdentifier(_lutNameColumn)}
					AND adl.{QuoteIdentifier(_domainFeatureClassNameColumn)} != adr.{QuoteIdentifier(_domainFeatureClassNameColumn)}
		WHERE adl.{QuoteIdentifier(_domainTypeColumn)} = '{EsriEnumValueToName(esriDomainType.esriDTCodedValue)}'::text
			AND adr.{QuoteIdentifier(_domainFeatureClassNameColumn)} IS NULL
			AND adl.{QuoteIdentifier(_domainFeatureClassNameColumn)} = OLD.{QuoteIdentifier(_domainFeatureClassNameColumn)}
	LOOP
		EXECUTE 'DROP TABLE ' || r.drop_lut;
	END LOOP;
	RETURN OLD;
EXCEPTION WHEN others THEN
	RAISE NOTICE '% %', SQLERRM, SQLSTATE;
	RETURN OLD;
END;
$BODY$
LANGUAGE plpgsql VOLATILE
COST 100;
";
                // The function runs after a row is deleted. It drops each existing lookup table
                // used by a coded-value row of the deleted row's feature class that no row of
                // another feature class uses. Errors are only raised as NOTICE, so a failed drop
                // never cancels the delete.
                cmd.ExecuteNonQuery();

                // Create trigger
                if(!functionOnly) {
                    // A row-level AFTER DELETE trigger, so the function runs once for each deleted
                    // domain row.
                    cmd.CommandText = $@"CREATE TRIGGER {trName} AFTER DELETE ON {QualifyTableName(DomainsTableSchema, DomainsTableName, true)} FOR EACH ROW EXECUTE PROCEDURE {trFunction}()";
                    cmd.ExecuteNonQuery();
                }

            } finally {

                // Only a command created here is disposed. A caller's command stays usable.
                if(autoCmd) {
                    // ReSharper disable once RedundantAssignment
                    cmd.Dispose();
                    // ReSharper disable once RedundantAssignment
                    cmd = null;
                }

                // An exact Closed check is used, so other starting states leave the connection as
                // it is. Errors while closing are ignored.
                if(cnInitialState == ConnectionState.Closed) {
                    try {
                        _dbConnection.Close();
                    } catch { }
                }

            }

        }

        /// <summary>
        /// Looks up this table's triggers and counts those whose function body has no "RETURN OLD;"
        /// or "RETURN NULL;". The function alone is recreated only when that count is above zero.
        /// </summary>
        private void FixDomainsTableTrigger(NpgsqlCommand cmd = null) {

            // Same command, transaction and connection handling as the trigger creator above.
            var autoCmd = cmd == null;
            var cnInitialState = _dbConnection.State;

            if(autoCmd) {
                cmd = _dbConnection.CreateCommand();
            } else {
                cmd.Parameters.Clear();
            }

            if(_dbTransaction != null) {
                if(cmd.Transaction != _dbTransaction) {
                    cmd.Transaction = _dbTransaction;
                }
            }

            try {

                if((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open) {
                    _dbConnection.Open();
                }

                // The parameter names are derived from the schema and table values themselves, and
                // then bound to those same values.
                var schemaParam = ParameterName(DomainsTableSchema);
                var tableParam = ParameterName(_domainsTableName);
                // The tgtype mask tests narrow the count to some of the table's triggers by timing
                // and event bits, and !~* is a case-insensitive regex non-match against the
                // function definition.
                cmd.CommandText =
                    $@"WITH cte AS (SELECT pg_get_functiondef(trg.tgfoid) AS tr_function_def FROM pg_trigger trg,pg_namespace nsp,pg_class tbl WHERE trg.tgrelid = tbl.oid AND nsp.oid = tbl.relnamespace AND nsp.nspname = {schemaParam} AND tbl.relname = {tableParam} AND trg.tgtype & cast(2 as int2) = 0 AND trg.tgtype & cast(28 as int2) = 8)" + $"SELECT count(*) AS n FROM cte WHERE tr_function_def !~* 'RETURN\\s+(OLD|NULL)\\s*;'";
                cmd.Parameters.Add(new NpgsqlParameter(schemaParam, DomainsTableSchema));
                cmd.Parameters.Add(new NpgsqlParameter(tableParam, _domainsTableName));
                // count(*) comes back as bigint, hence the long cast. A positive count recreates
                // only the function in place, and the existing trigger stays attached.
                if((long)cmd.ExecuteScalar() > 0) {
                    CreateDomainsTableTrigger(true, cmd);
                }

            } catch {
                // Errors propagate only when the caller supplied the command. With its own
                // command, this method swallows them.
                if(!autoCmd) {
                    throw;
                }
            } finally {

                if(autoCmd) {
                    cmd.Dispose();
                    cmd = null;
                }

                if(cnInitialState == ConnectionState.Closed) {

                    try {
                        _dbConnection.Close();
                    } catch { }

                }

            }

        }

        /// <summary>
        /// Ensures an existing domains table has the lookup-schema column and a trigger function
        /// that returns OLD or NULL. Returns true only when it had to add the column. If
        /// checkDomainsTableExists is true, nothing happens unless exactly one matching relation
        /// exists.
        /// </summary>
        private bool UpdateDomainsTableSchema(bool checkDomainsTableExists, NpgsqlCommand cmd = null) {

            var autoCmd = cmd == null;
            var cnInitialState = _dbConnection.State;

            if(autoCmd) {
                cmd = _dbConnection.CreateCommand();
            } else {
                cmd.Parameters.Clear();
            }

            if(_dbTransaction != null) {
                if(cmd.Transaction != _dbTransaction) {
                    cmd.Transaction = _dbTransaction;
                }
            }

            try {

                if((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open) {
                    _dbConnection.Open();
                }

                var nspnameParam = ParameterName("nspname");
                var relnameParam = ParameterName("relname");
                var attnameParam = ParameterName("attname");
                // The nspname and relname parameters added here are reused by the column query
                // below, which adds only attname.
                cmd.CommandText = $@"SELECT count(*) AS n FROM pg_class c JOIN pg_namespace n ON c.relnamespace = n.oid WHERE n.nspname = {nspnameParam} AND c.relname = {relnameParam} ";
                cmd.Parameters.Add(new NpgsqlParameter(nspnameParam, DomainsTableSchema));
                cmd.Parameters.Add(new NpgsqlParameter(relnameParam, DomainsTableName));
                // Short-circuit: with checkDomainsTableExists false, the count query is never run.
                if(!checkDomainsTableExists || (long)cmd.ExecuteScalar() == 1) {

                    //check for the lut_schema column
                    cmd.CommandText = $@"SELECT count(*) AS n FROM pg_attribute a JOIN pg_class c ON a.attrelid = c.oid JOIN pg_namespace n ON c.relnamespace = n.oid WHERE n.nspname = {nspnameParam} AND c.relname = {relnameParam} AND a.attname = {attnameParam}";
                    cmd.Parameters.Add(new NpgsqlParameter(attnameParam, _lutSchemaColumn));
                    // Any count other than one (normally zero) is treated as a missing column.
                    if((long)cmd.ExecuteScalar() != 1) {

                        // Alter table and add lut_schema column
                        var tableName = QualifyTableName(DomainsTableSchema, DomainsTableName, true);
                        DomainsTableTriggerName(out string trName, out string trFunction);
                        cmd.Parameters.Clear();
                        // Adds the column as the text type without its length plus (128). IF
                        // EXISTS makes the statement a no-op when the table is missing.
                        cmd.CommandText = $@"ALTER TABLE IF EXISTS {tableName} " + $@"ADD COLUMN {QuoteIdentifier(_lutSchemaColumn)} {QuoteIdentifier(_textFieldTypeReplaceLengthRegex.Replace(TextFieldType, string.Empty))}(128)";
                        cmd.ExecuteNonQuery();

                        // Fill the new lut_schema column from the feature class data source schema
                        cmd.CommandText = $@"UPDATE {tableName} d SET {QuoteIdentifier(_lutSchemaColumn)} = m.{QuoteIdentifier(_featureClassDataSourceSchemaColumn)} FROM  {QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true)} m WHERE d.{QuoteIdentifier(_domainFeatureClassNameColumn)} = m.{QuoteIdentifier(_featureClassNameColumn)} AND d.{QuoteIdentifier(_lutNameColumn)} IS NOT NULL";
                        // Fills only rows that have a lookup table name. Each takes the data
                        // source schema of its feature class from the metadata table.
                        cmd.ExecuteNonQuery();

                        // Add trigger to the existing domains table
                        CreateDomainsTableTrigger(false, cmd);

                        // A full drop and recreate of the trigger runs above, because older tables
                        // were given no trigger.
                        return true;

                    } else {
                        // Column exists - check trigger
                        FixDomainsTableTrigger(cmd);
                    }
                }

            } catch {
                // As in FixDomainsTableTrigger, errors are swallowed when this method owns the
                // command, and the method then returns false.
                if(!autoCmd) {
                    throw;
                }
            } finally {

                if(autoCmd) {
                    cmd.Dispose();
                    cmd = null;
                }

                if(cnInitialState == ConnectionState.Closed) {
                    try {
                        _dbConnection.Close();
                    } catch { }
                }

            }
            // Also returned when the table check fails or the column already exists.
            return false;
        }

        /// <summary>
        /// Get a table name which doesn't exist by the request table name, suffixing with an increasing number if necessary.
        /// </summary>
        /// <param name="schemaName">Schema name to qualify the table name with (unquoted but escaped where necessary).</param>
        /// <param name="tableName">Database table name to use as a base for the new name(unquoted but escaped where necessary).</param>
        /// <returns>A unique table name starting with the requested table name, suffixed with an underscore followed by an increasing number e.g. table_name, table_name_1, table_name_2 etc.</returns>
        internal override string GetUniqueTableName(string schemaName, string tableName) {
            // Suffix numbers start at 1 and rise by one for each name that is already taken.
            var cnt = 1;
            // Matches a trailing underscore plus digits, so an earlier numeric suffix is replaced
            // instead of being stacked.
            var tableNameWithoutCounter = new Regex(@"_[0-9]+\z");
            while(ObjectExistsTransaction(ObjectTypes.Both, schemaName, tableName)) {
                // For example, if "lut" and "lut_1" exist, "lut" becomes "lut_1", then "lut_2". A
                // taken input "lut_7" becomes "lut_1", because its suffix is stripped first.
                tableName = $@"{tableNameWithoutCounter.Replace(tableName, string.Empty)}_{cnt++}";
            }
            return tableName;
        }

        /// <summary>
        /// Creates a lookup table with value, name and sort-order columns inside the shared or its
        /// own transaction. Returns true on success, false when the connection is null or not
        /// already open, and rethrows failures after rolling back a transaction it owns.
        /// </summary>
        internal override bool CreateLookupTable(string schemaName, string lutName, esriFieldType fieldType) {

            if(_dbConnection != null) {
                var cnInitialState = _dbConnection.State;
                try {

                    // Create a transaction to wrap the entire process
                    if((cnInitialState & ConnectionState.Open) == ConnectionState.Open) {

                        // Set up a transaction if none is active
                        var autoTrans = false;
                        // As in CreateDomainsTable, a Serializable transaction is started only
                        // when none is active.
                        if(_dbTransaction == null) {
                            _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);
                            autoTrans = true;
                        }

                        using(var cmd = _dbConnection.CreateCommand()) {

                            cmd.Transaction = _dbTransaction;
                            cmd.CommandTimeout = Settings.Default.CommandTimeout;

                            try {

                                // The schema prefix keeps constraint and index names distinct for
                                // lookup tables with the same name in different schemas, for
                                // example pk_s1_lut versus pk_s2_lut.
                                var schemaPrefix = string.Empty;
                                if(!string.IsNullOrEmpty(schemaName)) {
                                    schemaPrefix = $@"{schemaName}_";
                                }

                                // A length of -1 is passed to ConvertEsriToDbFieldType, and a
                                // length is added below only for character types.
                                string nLutValueType = ConvertEsriToDbFieldType(fieldType, -1);

                                // The check ignores case, so a type name ending in CHAR, in any
                                // case, gets "(128)" appended.
                                if(nLutValueType.EndsWith("CHAR", StringComparison.InvariantCultureIgnoreCase)) {
                                    nLutValueType += "(128)";
                                }

                                // The primary key covers value and name together. The text type is
                                // written unquoted here, unlike in the domains table.
                                cmd.CommandText = $@"CREATE TABLE {QualifyTableName(schemaName, lutName, true)} ({QuoteIdentifier(_codedDomainValueColumn)} {nLutValueType} NOT NULL," + $@"{QuoteIdentifier(_codedDomainNameColumn)} {_textFieldTypeReplaceLengthRegex.Replace(TextFieldType, string.Empty)}(128) NOT NULL," + $@"{QuoteIdentifier(_codedDomainSortOrderColumn)} integer NOT NULL," + $@"CONSTRAINT {QuoteIdentifier("pk_" + schemaPrefix + lutName)} PRIMARY KEY ({QuoteIdentifier(_codedDomainValueColumn)},{QuoteIdentifier(_codedDomainNameColumn)}))";

                                cmd.ExecuteNonQuery();

                                // The unique index on sort order lets each sort position be used
                                // by only one entry.
                                cmd.CommandText = $@"CREATE UNIQUE INDEX {QuoteIdentifier("ix_" + schemaPrefix + lutName)} " + $@"ON {QualifyTableName(schemaName, lutName, true)}({QuoteIdentifier(_codedDomainSortOrderColumn)})";

                                cmd.ExecuteNonQuery();

                                // Commit transaction if we created it
                                if(autoTrans) {
                                    _dbTransaction.Commit();
                                    _dbTransaction = null;
                                }

                                // The commit happens before returning, so a table created in an
                                // owned transaction is kept.
                                return true;

                            } catch(Exception ex) {
                                if(ex != null) {
                                    if(autoTrans) {
                                        _dbTransaction.Rollback();
                                        _dbTransaction = null;
                                    }
                                    throw;
                                }
                            }
                        }

                    }

                } catch {
                    throw;
                }
            }

            // Reached only when there is no connection or it was not open, because every other
            // path returns true or throws.
            return false;
        }
        #endregion
    }
}

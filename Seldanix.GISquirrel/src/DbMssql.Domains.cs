/*
 * Maintains domain metadata for feature classes stored in SQL Server. Each domain gets a row in a
 * domains table, and coded value domains also get lookup tables holding value, name and sort
 * order. A delete trigger on the domains table drops lookup tables that no remaining domain row
 * still references. CreateDomains walks a layer's fields and sends each coded value or range
 * domain to its own writer, and CreateCodedValueDomain calls CreateLookupTable when the lookup
 * table is new. UpdateDomainsTableSchema adds and backfills the lookup schema column, then creates
 * or checks the trigger through CreateDomainsTableTrigger or FixDomainsTableTrigger. The methods
 * share _dbConnection and _dbTransaction: work joins a transaction that is already open, and a
 * method that opens its own transaction commits or rolls it back before returning.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Server;
using Microsoft.Win32.SafeHandles;
using Seldanix.GISquirrel.Properties;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;

namespace Seldanix.GISquirrel
{
    internal abstract partial class DbMssql : DbBaseClass
    {
        /// <summary>
        /// Create the trigger which removes lut tables which are no longer in use when a domain is deleted.
        /// </summary>
        /// <param name="cmd">The command which will be used to create the trigger.</param>
        private void CreateDomainsTableTrigger(SqlCommand cmd = null)
        {
            // A null cmd means this method owns the command: it is created here and disposed in
            // the finally block. A caller's command is reused with its parameters cleared and is
            // left for the caller to dispose.
            bool localCommand = (cmd == null);
            // The state on entry decides cleanup: only a connection that was Closed on entry is
            // closed again in the finally block, so a caller that already opened it keeps it open.
            ConnectionState holdState = _dbConnection.State;

            if (localCommand)
            {
                cmd = _dbConnection.CreateCommand();
            }
            else
            {
                cmd.Parameters.Clear();
            }

            // The command must be bound to the active transaction, because SqlClient refuses to
            // execute a command without it while the connection has a pending local transaction.
            if ((_dbTransaction != null) && (cmd.Transaction != _dbTransaction))
            {
                cmd.Transaction = _dbTransaction;
            }

            try
            {
                // This is a flags test, so any state that includes Open counts as already open.
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                {
                    _dbConnection.Open();
                }

                string triggerName = DomainsTableTriggerName();

                // SQL Server 7 has only the sysobjects system table, while later versions use the
                // sys.objects catalog view. Both branches drop an existing trigger of type 'TR'
                // with this name, so the CREATE below does not fail on a duplicate.
                if (_databaseVersion == MssqlVersion.Mssql7)
                {
                    cmd.CommandText = "IF EXISTS (SELECT * FROM sysobjects WHERE [id] = OBJECT_ID(N'"
                                      + triggerName + "') AND [type] = 'TR')"
                                      + "DROP TRIGGER " + triggerName;
                }
                else
                {
                    cmd.CommandText = "IF EXISTS (SELECT * FROM sys.objects WHERE [object_id] = OBJECT_ID(N'"
                                      + triggerName + "') AND [type] = 'TR') DROP TRIGGER "
                                      + triggerName;
                }

                cmd.ExecuteNonQuery();
                // The trigger fires after deletes on the domains table. Its cursor joins the
                // deleted rows to domains rows with the same feature class name. It keeps only
                // 'CodedValue' rows whose lookup schema and name match an existing table in
                // sys.tables, and discards any lookup that a row of another feature class still
                // references (the LEFT JOIN with adr IS NULL). Each surviving lookup is built as
                // QUOTENAME(schema).QUOTENAME(name) and dropped through sp_executesql, one row at
                // a time.
                cmd.CommandText =
                    "CREATE TRIGGER " + triggerName + "\n" +
                    "	ON " + QuoteIdentifier(DomainsTableSchema) + "." + QuoteIdentifier(_domainsTableName) + "\n" +
                    "	FOR DELETE\n" +
                    "AS\n" +
                    "BEGIN\n" +
                    "	SET NOCOUNT ON;\n" +
                    "\n" +
                    "	DECLARE DropLut_Cursor CURSOR FOR\n" +
                    "		SELECT DISTINCT " +
                    "QUOTENAME(adl." + QuoteIdentifier(_lutSchemaColumn) + ") + '.' + QUOTENAME(adl." + QuoteIdentifier(_lutNameColumn) + ") AS drop_lut\n" +
                    "		FROM deleted del\n" +
                    "			JOIN " + QualifyTableName(DomainsTableSchema, _domainsTableName) + " adl ON del." + QuoteIdentifier(_domainFeatureClassNameColumn) + " = adl." + QuoteIdentifier(_domainFeatureClassNameColumn) + "\n" +
                    "			JOIN [sys].[schemas] n ON adl." + QuoteIdentifier(_lutSchemaColumn) + " = n.[name]\n" +
                    "			JOIN [sys].[tables] c ON adl." + QuoteIdentifier(_lutNameColumn) + " = c.[name] AND n.[schema_id] = c.[schema_id]\n" +
                    "			LEFT JOIN " + QualifyTableName(DomainsTableSchema, _domainsTableName) + " adr\n" +
                    "				ON adl." + QuoteIdentifier(_lutSchemaColumn) + " = adr." + QuoteIdentifier(_lutSchemaColumn) + "\n" +
                    "					AND adl." + QuoteIdentifier(_lutNameColumn) + " = adr." + QuoteIdentifier(_lutNameColumn) + "\n" +
                    "					AND adl." + QuoteIdentifier(_domainFeatureClassNameColumn) + " <> adr." + QuoteIdentifier(_domainFeatureClassNameColumn) + "\n" +
                    "		WHERE adl." + QuoteIdentifier(_domainTypeColumn) + " = 'CodedValue'\n" +
                    "			AND adr." + QuoteIdentifier(_domainFeatureClassNameColumn) + " IS NULL\n" +
                    "\n" +
                    "	OPEN DropLut_Cursor;\n" +
                    "	DECLARE @lutname nvarchar(235);\n" +
                    "	DECLARE @sqlstmnt nvarchar(4000)\n" +
                    "	FETCH NEXT FROM DropLut_Cursor INTO @lutname;\n" +
                    "	WHILE @@FETCH_STATUS = 0\n" +
                    "		BEGIN\n" +
                    "			SET @sqlstmnt = 'DROP TABLE ' + @lutname;\n" +
                    "			EXEC sp_executesql @sqlstmnt;\n" +
                    "			FETCH NEXT FROM DropLut_Cursor INTO @lutname;\n" +
                    "		END;\n" +
                    "		CLOSE DropLut_Cursor;\n" +
                    "		DEALLOCATE DropLut_Cursor;\n" +
                    "END;";
                // This runs as a separate batch because CREATE TRIGGER must be the first statement
                // in its batch, so it cannot share command text with the DROP above.
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (localCommand)
                {
                    // Only a command created by this method is disposed; a caller's command stays
                    // usable after return.
                    cmd.Dispose();
                    cmd = null;
                }

                if (holdState == ConnectionState.Closed)
                {
                    // Close errors are swallowed so they cannot replace an exception already
                    // propagating from the try block.
                    try
                    {
                        _dbConnection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Recreate the database trigger which principally removes lookup tables
        /// for domains which are no longer in use when a domain is deleted.
        /// </summary>
        /// <param name="cmd">The command which will be used to recreate the trigger.</param>
        private void FixDomainsTableTrigger(SqlCommand cmd = null)
        {
            // Command ownership works as in CreateDomainsTableTrigger: an owned command is created
            // and disposed here, while a caller's command is cleared and reused.
            bool localCommand = (cmd == null);
            ConnectionState holdState = _dbConnection.State;

            if (localCommand)
            {
                cmd = _dbConnection.CreateCommand();
            }
            else
            {
                cmd.Parameters.Clear();
            }

            if ((_dbTransaction != null) && (cmd.Transaction != _dbTransaction))
            {
                cmd.Transaction = _dbTransaction;
            }

            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                {
                    _dbConnection.Open();
                }

                string triggerName = DomainsTableTriggerName();
                if (_databaseVersion == MssqlVersion.Mssql7)
                {
                    // This counts trigger objects with the expected name. COUNT(*) yields an int,
                    // which the cast below relies on.
                    cmd.CommandText = "SELECT COUNT(*) AS N FROM sysobjects WHERE [id] = OBJECT_ID(N'"
                                      + triggerName + "') AND [type] = 'TR'";
                }
                else
                {
                    cmd.CommandText = "SELECT COUNT(*) AS N FROM sys.objects WHERE [object_id] = OBJECT_ID(N'"
                                      + triggerName + "') AND [type] = 'TR'";
                }

                // Only a missing trigger is created; an existing one is kept without its body
                // being compared. The same command is passed down, so the nested call clears its
                // parameters, keeps its transaction and does not dispose it. Because the
                // connection is open by now, the nested call does not close it either.
                if ((int)cmd.ExecuteScalar() <= 0)
                {
                    CreateDomainsTableTrigger(cmd);
                }
            }
            catch
            {
                // Failure handling depends on who owns the command. With its own command, this
                // method swallows the error and the trigger stays absent. With a caller's command,
                // the exception is rethrown so the caller's transaction handling sees it.
                if (!localCommand)
                {
                    throw;
                }
            }
            finally
            {
                if (localCommand)
                {
                    cmd.Dispose();
                    cmd = null;
                }

                // The connection is closed only if it was closed on entry, matching the pattern of
                // the other methods here.
                if (holdState == ConnectionState.Closed)
                {
                    try
                    {
                        _dbConnection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Update the schema of the domains table associated with the active database.
        /// </summary>
        /// <param name="checkDomainsTableExists">If <c>true</c>, verify that the table exists before updating it.</param>
        /// <param name="cmd">A command which <see cref="IDbCommand" /> which can be used to execute queries against the database, or null.</param>
        /// <returns><c>true</c> if the update succeeded, and <c>false</c> otherwise.</returns>
        private bool UpdateDomainsTableSchema(bool checkDomainsTableExists, SqlCommand cmd = null)
        {
            bool localCommand = (cmd == null);
            ConnectionState holdState = _dbConnection.State;

            if (localCommand)
            {
                cmd = _dbConnection.CreateCommand();
            }
            else
            {
                cmd.Parameters.Clear();
            }

            if ((_dbTransaction != null) && (cmd.Transaction != _dbTransaction))
            {
                cmd.Transaction = _dbTransaction;
            }

            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                {
                    _dbConnection.Open();
                }

                // When checkDomainsTableExists is false, the existence check is skipped and the
                // table is assumed present. Otherwise a missing table makes the method do nothing
                // and return false.
                if (!checkDomainsTableExists || HasDomainsTable())
                {
                    // This counts columns whose name equals _lutSchemaColumn, ignoring case. Any
                    // count other than exactly 1 takes the path that adds the column.
                    if (TableColumns(DomainsTableSchema, DomainsTableName, cmd).Table.Rows
                            .Cast<DataRow>()
                            .Count(r => String.Equals(r.Field<string>("COLUMN_NAME"), _lutSchemaColumn, StringComparison.OrdinalIgnoreCase)) != 1)
                    {
                        // The new column's type is the first part of TextFieldType as split by
                        // _textFieldTypeSplitRegex, with an explicit length of 128. That is the
                        // same length used for the text columns of the lookup tables.
                        string qualifiedDomainsTable = QualifyTableName(DomainsTableSchema, DomainsTableName);
                        cmd.Parameters.Clear();
                        cmd.CommandText =
                            "ALTER TABLE " + qualifiedDomainsTable + " " +
                            string.Format("ADD {0} {1}({2})", QuoteIdentifier(_lutSchemaColumn), QuoteIdentifier(_textFieldTypeSplitRegex.Split(TextFieldType).First()), 128) +
                            "";
                        cmd.ExecuteNonQuery();
                        // This backfills the new column for rows that name a lookup table. The
                        // schema comes from the feature class table's data source schema column,
                        // matching the domain's feature class name to the feature class name. Rows
                        // whose lookup name is NULL are left unchanged.
                        cmd.CommandText =
                            "UPDATE d SET d." + QuoteIdentifier(_lutSchemaColumn) + " = m." + QuoteIdentifier(_featureClassDataSourceSchemaColumn) + " " +
                            "FROM " + qualifiedDomainsTable + " d " +
                            "JOIN " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) + " m ON d." + QuoteIdentifier(_domainFeatureClassNameColumn) + " = m." + QuoteIdentifier(_featureClassNameColumn) + " " +
                            "WHERE d." + QuoteIdentifier(_lutNameColumn) + " IS NOT NULL";
                        cmd.ExecuteNonQuery();
                        // The trigger is recreated only after the column exists, since its cursor
                        // query reads the lookup schema column.
                        CreateDomainsTableTrigger(cmd);
                        // The method returns true only on this path. The finally block still
                        // disposes an owned command and closes a connection that was closed on
                        // entry.
                        return true;
                    }

                    // When the column is already present, only a missing trigger is added, and the
                    // method falls through to return false.
                    FixDomainsTableTrigger(cmd);
                }
            }
            catch
            {
                // With an owned command, any error is swallowed and the method returns false; with
                // a caller's command, the error is rethrown.
                if (!localCommand)
                {
                    throw;
                }
            }
            finally
            {
                if (localCommand)
                {
                    cmd.Dispose();
                    cmd = null;
                }

                if (holdState == ConnectionState.Closed)
                {
                    try
                    {
                        _dbConnection.Close();
                    }
                    catch { }
                }
            }

            return false;
        }

        /// <summary>
        /// Construct the name of a database table which does not conflict with
        /// the name of an existing database object.
        /// </summary>
        /// <param name="schemaName">Name of the schema which will contain the table.</param>
        /// <param name="tableName">The proposed name for the table.</param>
        /// <returns>A unique name for a database table.</returns>
        internal override string GetUniqueTableName(string schemaName, string tableName)
        {
            // The suffix counter starts at 1 on every call and only grows, so each pass of the
            // loop tries a new candidate.
            int i = 1;
            // This matches a trailing underscore plus digits, so an existing numeric suffix is
            // replaced rather than stacked.
            var regExSuffix = new Regex(@"_[0-9]+\z");

            // Example: if 'Roads' exists, the next try is 'Roads_1'; if that exists too, '_1' is
            // stripped and 'Roads_2' is tried. A proposed 'Roads_7' that exists becomes 'Roads_1'
            // first, because the counter ignores the old suffix's number.
            while (ObjectExistsTransaction(ObjectTypes.Both, schemaName, tableName))
            {
                tableName = String.Format(@"{0}_{1}", regExSuffix.Replace(tableName, String.Empty), i++);
            }

            // A name that is already free is returned unchanged.
            return tableName;
        }

        /// <summary>
        /// Create a lookup table for coded value domains.
        /// </summary>
        /// <param name="schemaName">The schema in which the lookup table belongs.</param>
        /// <param name="lutName">The name of the lookup table.</param>
        /// <param name="fieldType">The type of the field for which the lookup table is being created.</param>
        /// <returns>
        ///   <c>true</c> if the operation succeeds, and <c>false</c> otherwise.
        /// </returns>
        internal override bool CreateLookupTable(string schemaName, string lutName, esriFieldType fieldType)
        {
            // Without an open connection, nothing is created and false is returned. Errors during
            // creation are not turned into false but rethrown.
            if ((_dbConnection != null) && ((this._dbConnection.State & ConnectionState.Open) == ConnectionState.Open))
            {
                try
                {
                    bool needCommit = false;

                    // A transaction already opened by a caller, such as CreateDomains, is joined.
                    // Otherwise a serializable one is started here, and needCommit records that
                    // this method must end it.
                    if (_dbTransaction == null)
                    {
                        _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable, "CreateLookupTable");
                        needCommit = true;
                    }

                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        cmd.Transaction = _dbTransaction;
                        // The timeout comes from application settings rather than the provider
                        // default.
                        cmd.CommandTimeout = Settings.Default.CommandTimeout;

                        try
                        {
                            string schemaPrefix = string.Empty;
                            string constraintNamePrefix = string.Empty;

                            // A null or empty schema leaves the table unqualified and the
                            // constraint names without a prefix. Example: schema 'gis' and lookup
                            // 'Roads_LUT' give PK_gis_Roads_LUT and IX_gis_Roads_LUT; without a
                            // schema they are PK_Roads_LUT and IX_Roads_LUT.
                            if (!string.IsNullOrEmpty(schemaName))
                            {
                                schemaPrefix = QuoteIdentifier(schemaName) + ".";
                                constraintNamePrefix = schemaName + "_";
                            }

                            string valueDbType = ConvertEsriToDbFieldType(fieldType);

                            // Any character type (the type name contains CHAR, ignoring case) is
                            // rebuilt as its first part from _textFieldTypeSplitRegex with a fixed
                            // length of 128. Other types are used as ConvertEsriToDbFieldType
                            // returns them.
                            if (valueDbType.IndexOf(@"CHAR", StringComparison.OrdinalIgnoreCase) != -1)
                            {
                                valueDbType = string.Format(@"{0}({1})", QuoteIdentifier( _textFieldTypeSplitRegex.Split(valueDbType).First()), 128);
                            }

                            // The columns are the coded value with the field's type, a name of the
                            // text type with length 128, and an INT sort order, all NOT NULL. The
                            // clustered primary key is the pair (value, name), so each pair
                            // appears once. The insert in CreateCodedValueDomain checks the same
                            // pair before adding a row.
                            cmd.CommandText =
                                @"CREATE TABLE " + schemaPrefix + QuoteIdentifier(lutName) + @" ("
                                + QuoteIdentifier(_codedDomainValueColumn) + @" " + valueDbType + @" NOT NULL,"
                                + string.Format(@"{0} {1}({2}) NOT NULL,", QuoteIdentifier(_codedDomainNameColumn), QuoteIdentifier(_textFieldTypeSplitRegex.Split(TextFieldType).First()), 128)
                                + QuoteIdentifier(_codedDomainSortOrderColumn) + @" " + QuoteIdentifier(@"INT") + " NOT NULL,"
                                + @"CONSTRAINT " + QuoteIdentifier(string.Format(@"PK_{0}{1}", constraintNamePrefix, lutName))
                                + @" PRIMARY KEY CLUSTERED ("
                                + QuoteIdentifier(_codedDomainValueColumn) + @" ASC,"
                                + QuoteIdentifier(_codedDomainNameColumn) + @" ASC))";
                            cmd.ExecuteNonQuery();
                            // The unique index on sort order means no two rows may share a sort
                            // position. This is why CreateCodedValueDomain numbers new rows after
                            // the current maximum.
                            cmd.CommandText =
                                @"CREATE UNIQUE NONCLUSTERED INDEX "
                                + QuoteIdentifier(@"IX_" + constraintNamePrefix + lutName)
                                + @" ON " + schemaPrefix + @" " + QuoteIdentifier(lutName)
                                + @"(" + QuoteIdentifier(_codedDomainSortOrderColumn) + @" ASC)";
                            cmd.ExecuteNonQuery();

                            // Only a transaction started here is committed and cleared; a caller's
                            // transaction is left open for the caller to finish.
                            if (needCommit)
                            {
                                _dbTransaction.Commit();
                                _dbTransaction = null;
                            }

                            return true;
                        }
                        catch (Exception x)
                        {
                            // A transaction started here is rolled back and cleared before the
                            // error is rethrown. With a caller's transaction, the error is
                            // rethrown untouched so the caller can roll back.
                            if (x != null)
                            {
                                if (needCommit)
                                {
                                    _dbTransaction.Rollback();
                                    _dbTransaction = null;

                                    throw;
                                }

                                throw;
                            }
                        }
                    }

                }
                catch
                {
                    throw;
                }
            }

            // This is reached only when the connection is missing or not open.
            return false;
        }
        /// <summary>
        /// Creates the required domains for a database feature class.
        /// </summary>
        /// <param name="dbFClass"> <see cref="DbFeatureClass" />.</param>
        /// <param name="fLayer"> <see cref="IGeoFeatureLayer" />.</param>
        /// <param name="showMsg">if set to <c>true</c> show a gui confirmation that domains are created.</param>
        /// <returns> <see langword="true" /> If the domains are created. <see langword="false" />, if the domains listed for the feature class don't exist.</returns>
        internal override bool CreateDomains(DbFeatureClass dbFClass, IGeoFeatureLayer fLayer, bool showMsg = true)
        {
            // Returns false without touching the database when an argument or the layer's feature
            // class is missing, or the connection is not open.
            if ((dbFClass == null) || (fLayer == null) || (fLayer.FeatureClass == null)
                || ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open))
            {
                return false;
            }

            IFeatureClass fClass = fLayer.FeatureClass;
            bool needCommit = false;

            // A serializable transaction is started only if none is active, so the domain rows and
            // lookup tables for all fields are written together. The nested CreateLookupTable
            // calls see _dbTransaction set and join it instead of committing on their own.
            if (_dbTransaction == null)
            {
                _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable, "CreateDomains");
                needCommit = true;
            }

            try
            {
                IFields fields = fClass.Fields;

                // Fields are handled in field order. Fields without a domain, and domain types
                // other than coded value and range, are skipped.
                for (int iField = 0; iField < fields.FieldCount; iField++)
                {
                    IField field = fields.get_Field(iField);
                    IDomain domain = field.Domain;

                    if (domain != null)
                    {
                        switch (domain.Type)
                        {
                            case esriDomainType.esriDTCodedValue:
                                CreateCodedValueDomain(dbFClass, fClass, domain, field, showMsg);
                                break;
                            case esriDomainType.esriDTRange:
                                CreateRangeDomain(dbFClass, domain, field);
                                break;
                            default:
                                continue;
                        }

                    }
                }

                if (needCommit)
                {
                    _dbTransaction.Commit();
                    _dbTransaction = null;
                }

                // True means every field was processed, including the case where no field has a
                // domain.
                return true;
            }
            catch
            {
                // A failure on any field rolls back the work for all fields if this method owns
                // the transaction, and the exception is always rethrown to the caller.
                if (needCommit)
                {
                    _dbTransaction.Rollback();
                    _dbTransaction = null;
                }

                throw;
            }
        }

        /// <summary>
        /// Create lookup tables for a coded value domain.
        /// </summary>
        /// <param name="dbFClass">The database feature class with which the coded value domain is associated.</param>
        /// <param name="fClass">The feature class containing the coded value domain.</param>
        /// <param name="domain">The coded value domain.</param>
        /// <param name="field">The field in the feature class which uses tha coded value domain.</param>
        /// <param name="showMsg">if set to <c>true</c> the function shows a GUI confirmation that domains are created.</param>
        private void CreateCodedValueDomain(DbFeatureClass dbFClass, IFeatureClass fClass, IDomain domain, IField field, bool showMsg)
        {
            // The cast relies on the caller having checked that the domain type is coded value.
            ICodedValueDomain cvDomain = (ICodedValueDomain)domain;
            string defaultLutName = LutNameFromDomainName(domain.Name);

            // IsSameDomain receives the suggested lookup name by ref and may change it. Its result
            // decides whether a new lookup table is created, and the final name is stored on
            // dbFClass and in the domains row.
            bool newLut = !IsSameDomain(field, fClass, cvDomain, dbFClass.LutSchema, ref defaultLutName, showMsg);

            dbFClass.LutName = defaultLutName;

            // This registers the domain in the domains table with parameterized values. The lookup
            // schema and name written here are what the delete trigger later reads to find tables
            // to drop.
            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                cmd.Transaction = _dbTransaction;
                cmd.CommandTimeout = Settings.Default.CommandTimeout;

                string forDomainFeatureClassName = ParameterName(_domainFeatureClassNameColumn);
                string forDomainColumnName = ParameterName(_domainColumnNameColumn);
                string forDomainType = ParameterName(_domainTypeColumn);
                string forLutSchema = ParameterName(_lutSchemaColumn);
                string forLutName = ParameterName(_lutNameColumn);
                string forSplitPolicy = ParameterName(_domainSplitPolicyColumn);
                string forMergePolicy = ParameterName(_domainMergePolicyColumn);

                cmd.CommandText =
                    "INSERT INTO " + QualifyTableName(DomainsTableSchema, DomainsTableName) + " (" +
                    QuoteIdentifier(_domainFeatureClassNameColumn) + "," +
                    QuoteIdentifier(_domainColumnNameColumn) + "," +
                    QuoteIdentifier(_domainTypeColumn) + "," +
                    QuoteIdentifier(_lutSchemaColumn) + "," +
                    QuoteIdentifier(_lutNameColumn) + "," +
                    QuoteIdentifier(_domainSplitPolicyColumn) + "," +
                    QuoteIdentifier(_domainMergePolicyColumn) +
                    ") VALUES (" + forDomainFeatureClassName + "," +
                    forDomainColumnName + "," +
                    forDomainType + "," +
                    forLutSchema + "," +
                    forLutName + "," +
                    forSplitPolicy + "," +
                    forMergePolicy +
                    ")";
                cmd.Parameters.Add(new SqlParameter(forDomainFeatureClassName, dbFClass.UnqualifiedName));
                cmd.Parameters.Add(new SqlParameter(forDomainColumnName, FormatColumnName(field.Name)));
                cmd.Parameters.Add(new SqlParameter(forDomainType, EsriEnumValueToName(esriDomainType.esriDTCodedValue)));
                cmd.Parameters.Add(new SqlParameter(forLutSchema, dbFClass.LutSchema));
                cmd.Parameters.Add(new SqlParameter(forLutName, dbFClass.LutName));
                cmd.Parameters.Add(new SqlParameter(forSplitPolicy, EsriEnumValueToName(domain.SplitPolicy)));
                cmd.Parameters.Add(new SqlParameter(forMergePolicy, EsriEnumValueToName(domain.MergePolicy)));
                cmd.ExecuteNonQuery();
            }

            // The lookup table is created before any values are written to it, inside the same
            // transaction.
            if (newLut)
            {
                CreateLookupTable(dbFClass.LutSchema, dbFClass.LutName, field.Type);
            }

            // Sort orders continue after the current maximum, so the unique sort order index is
            // not violated when values are added to a reused table. Example: an existing maximum
            // of 5 gives new rows 6, 7, 8 and so on. On an empty table MAX returns NULL and
            // numbering starts at 1.
            int minSortOrder = 1;

            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                cmd.Transaction = _dbTransaction;
                cmd.CommandTimeout = Settings.Default.CommandTimeout;

                cmd.CommandText =
                    "SELECT MAX(" + QuoteIdentifier(_codedDomainSortOrderColumn) + ")" +
                    " FROM " + QualifyTableName(dbFClass.LutSchema, dbFClass.LutName);
                if (!(cmd.ExecuteScalar() is DBNull))
                {
                    minSortOrder = (int)cmd.ExecuteScalar() + 1;
                }
            }

            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                cmd.Transaction = _dbTransaction;
                cmd.CommandTimeout = Settings.Default.CommandTimeout;

                string forValue = ParameterName(_codedDomainValueColumn);
                string forName = ParameterName(_codedDomainNameColumn);
                string forSortOrder = ParameterName(_codedDomainSortOrderColumn);
                // An INSERT ... SELECT filtered by a subquery count adds a row only when the
                // (value, name) pair is not yet present. Reusing an existing lookup table
                // therefore does not collide with its primary key.
                cmd.CommandText =
                    "INSERT INTO " + QualifyTableName(dbFClass.LutSchema, dbFClass.LutName) + " ("
                    + QuoteIdentifier(_codedDomainValueColumn) + ","
                    + QuoteIdentifier(_codedDomainNameColumn) + ","
                    + QuoteIdentifier(_codedDomainSortOrderColumn)
                    + ") SELECT "
                    + forValue + ","
                    + forName + ","
                    + forSortOrder
                    + " WHERE (SELECT COUNT(*) FROM " + QualifyTableName(dbFClass.LutSchema, dbFClass.LutName) + " WHERE "
                    + QuoteIdentifier(_codedDomainValueColumn) + " = " + forValue + " AND "
                    + QuoteIdentifier(_codedDomainNameColumn) + " = " + forName
                    + ") = 0";
                // The three parameters are created once, and their values are overwritten on each
                // pass of the loop below.
                cmd.Parameters.Add(new SqlParameter(forValue, ConvertEsriToDbFieldType(field.Type)));
                cmd.Parameters.Add(new SqlParameter(forName, SqlDbType.NVarChar));
                cmd.Parameters.Add(new SqlParameter(forSortOrder, SqlDbType.Int));

                object value;

                // Code index i gets sort order minSortOrder + i even when its row is skipped as a
                // duplicate, so numbers may leave gaps but stay distinct and above the old
                // maximum.
                for (int i = 0; i < cvDomain.CodeCount; i++)
                {
                    value = cvDomain.get_Value(i);

                    if (value is string)
                    {
                        string s = value.ToString();

                        // String values and names are cut to 128 characters to fit the lookup
                        // table's text columns; non-string values pass through unchanged.
                        if (s.Length > 128)
                        {
                            s = s.Substring(0, 128);
                            value = s;
                        }
                    }

                    cmd.Parameters[ParameterName(_codedDomainValueColumn)].Value = value;
                    string name = cvDomain.get_Name(i).ToString();

                    if (name.Length > 128)
                    {
                        name = name.Substring(0, 128);
                    }

                    cmd.Parameters[ParameterName(_codedDomainNameColumn)].Value = name;
                    cmd.Parameters[ParameterName(_codedDomainSortOrderColumn)].Value = (minSortOrder + i);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Create metadata about a domain.
        /// </summary>
        /// <param name="dbFClass">The database feature class with which the domain to be described is associated.</param>
        /// <param name="domain">The domain to be described.</param>
        /// <param name="field">The field in the database feature class which is using the domain being described.</param>
        private void CreateRangeDomain(DbFeatureClass dbFClass, IDomain domain, IField field)
        {
            // Range domains get no lookup table. The minimum and maximum are stored directly in
            // the domains row along with the split and merge policies.
            IRangeDomain rangeDomain = (IRangeDomain)domain;

            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                cmd.Transaction = _dbTransaction;
                cmd.CommandTimeout = Settings.Default.CommandTimeout;

                string forDomainFeatureClassName = ParameterName(_domainFeatureClassNameColumn);
                string forDomainColumnName = ParameterName(_domainColumnNameColumn);
                string forDomainType = ParameterName(_domainTypeColumn);
                string forRangeMin = ParameterName(_rangeDomainMinValueColumn);
                string forRangeMax = ParameterName(_rangeDomainMaxValueColumn);
                string forSplitPolicy = ParameterName(_domainSplitPolicyColumn);
                string forMergePolicy = ParameterName(_domainMergePolicyColumn);

                cmd.CommandText =
                    "INSERT INTO " + QualifyTableName(DomainsTableSchema, _domainsTableName) + " (" +
                    QuoteIdentifier(_domainFeatureClassNameColumn) + "," +
                    QuoteIdentifier(_domainColumnNameColumn) + "," +
                    QuoteIdentifier(_domainTypeColumn) + "," +
                    QuoteIdentifier(_rangeDomainMinValueColumn) + "," +
                    QuoteIdentifier(_rangeDomainMaxValueColumn) + "," +
                    QuoteIdentifier(_domainSplitPolicyColumn) + "," +
                    QuoteIdentifier(_domainMergePolicyColumn) +
                    ") VALUES (" + forDomainFeatureClassName + "," +
                    forDomainColumnName + "," +
                    forDomainType + "," +
                    forRangeMin + "," +
                    forRangeMax + "," +
                    forSplitPolicy + "," +
                    forMergePolicy +
                    ")";
                cmd.Parameters.Add(new SqlParameter(forDomainFeatureClassName, dbFClass.UnqualifiedName));
                cmd.Parameters.Add(new SqlParameter(forDomainColumnName, field.Name));
                cmd.Parameters.Add(new SqlParameter(forDomainType, EsriEnumValueToName(esriDomainType.esriDTRange)));

                // Dates are stored as the tick count of their UTC equivalent, in 100-nanosecond
                // units. ConvertTimeToUtc treats a value of unspecified kind as local time. Other
                // field types pass their boxed minimum and maximum straight to SqlParameter, which
                // infers the SQL type from the value.
                if (domain.FieldType == esriFieldType.esriFieldTypeDate)
                {
                    cmd.Parameters.Add(new SqlParameter(forRangeMin, TimeZoneInfo.ConvertTimeToUtc((DateTime)rangeDomain.MinValue).Ticks));
                    cmd.Parameters.Add(new SqlParameter(forRangeMax, TimeZoneInfo.ConvertTimeToUtc((DateTime)rangeDomain.MaxValue).Ticks));
                }
                else
                {
                    cmd.Parameters.Add(new SqlParameter(forRangeMin, rangeDomain.MinValue));
                    cmd.Parameters.Add(new SqlParameter(forRangeMax, rangeDomain.MaxValue));
                }

                cmd.Parameters.Add(new SqlParameter(forSplitPolicy, EsriEnumValueToName(domain.SplitPolicy)));
                cmd.Parameters.Add(new SqlParameter(forMergePolicy, EsriEnumValueToName(domain.MergePolicy)));
                cmd.ExecuteNonQuery();
            }
        }
    }
}

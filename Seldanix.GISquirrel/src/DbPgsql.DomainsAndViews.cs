using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Threading;
using Npgsql; 
using NpgsqlTypes;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Catalog;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Contains database class members specific to PostgreSQL databases
    /// </summary>
    partial class DbPgsql : DbBaseClass
    {
        #region Internal methods

        /// <summary>
        /// Creates a Geodatabase domain matching the enterprise one for each field that has a domain
        /// </summary>
        /// <param name="dbFClass">See definition in DbBaseClass class</param>
        /// <param name="fLayer">See definition in DbBaseClass class</param>
        ///<param name="showMsg">See definition in DbBaseClass class</param>
        /// <returns></returns>
        internal override bool CreateDomains(DbFeatureClass dbFClass, IGeoFeatureLayer fLayer, bool showMsg = true)
        {
            if (dbFClass == null || fLayer == null || fLayer.FeatureClass == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
            {
                return false;
            }

            IFeatureClass fClass = fLayer.FeatureClass;
            bool startedTransaction = false;

            try
            {
                // A transaction that is already open belongs to the caller, who commits or rolls
                // it back; this method only commits or rolls back a transaction it began itself.
                if (_dbTransaction == null)
                {
                    _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);
                    startedTransaction = true;
                }

                IFields fields = fClass.Fields;
                for (int index = 0; index < fields.FieldCount; index++)
                {
                    IField field = fields.get_Field(index);
                    IDomain domain = field.Domain;
                    if (domain == null)
                    {
                        continue;
                    }

                    switch (domain.Type)
                    {
                        case esriDomainType.esriDTRange:
                            CreateRangeDomain(dbFClass, domain, field);

                            break;
                        case esriDomainType.esriDTCodedValue:
                            CreateCodedValueDomain(dbFClass, fClass, domain, field, showMsg);

                            break;
                        // Domain types other than range and coded value are skipped without
                        // writing anything.
                        default://Not supported or future use
                            break;
                    }
                }

                if (startedTransaction)
                {
                    _dbTransaction.Commit();
                    _dbTransaction = null;
                }
            }
            catch (Exception)
            {
                if (startedTransaction)
                {
                    _dbTransaction.Rollback();
                    _dbTransaction = null;
                }
                // The exception is rethrown after the rollback, so callers see the failure; the
                // method returns false only when its preconditions fail.
                throw;
            }

            return true;
        }

        /// <summary>
        /// Creates a Geodatabase Coded Value domain class
        /// </summary>
        /// <param name="dbFClass">See definition in DbBaseClass class</param>
        /// <param name="fClass">See definition in DbBaseClass class</param>
        /// <param name="domain">Class implementing IDomain interface</param>
        /// <param name="field">See definition in DbBaseClass class</param>
        /// <param name="showMsg">See definition in DbBaseClass class</param>
        private void CreateCodedValueDomain(DbFeatureClass dbFClass, IFeatureClass fClass, IDomain domain, IField field, bool showMsg)
        {
            ICodedValueDomain codedDomain = (ICodedValueDomain)domain;

            //If editing a template check if a domain with this name already exists, pick one if necessary
            string lutName = LutNameFromDomainName(domain.Name);
            // IsSameDomain may replace lutName with a unique name when the existing table cannot
            // be reused, so lutName must be read back after this call and before it is stored on
            // dbFClass.
            bool newLutTable = !IsSameDomain(field, fClass, codedDomain, dbFClass.LutSchema, ref lutName, showMsg);
            //Create a new lookup table, either (in the case of a new domain) if it doesn't exist or (in the case of an existing domain) if an existing lut table was not used
            dbFClass.LutName = lutName;

            //No error messages in message box in case of overwriting of existing domains
            //All domains were dropped previously so all domain creations should yield no errors
            using (NpgsqlCommand tableInsertCommand = _dbConnection.CreateCommand()) //Command for adding domains
            {
                //The parameters are actually nested in the nested statements, provided as parameters instead of literals to prevent sql injection through data values
                string fClassParameter = ParameterName(_domainFeatureClassNameColumn);
                string columnParameter = ParameterName(_domainColumnNameColumn);
                string typeParameter = ParameterName(_domainTypeColumn);
                string schemaParameter = ParameterName(_lutSchemaColumn);
                string nameParameter = ParameterName(_lutNameColumn);
                string splitPolicyParameter = ParameterName(_domainSplitPolicyColumn);
                string mergePolicyParameter = ParameterName(_domainMergePolicyColumn);

                tableInsertCommand.Transaction = _dbTransaction;
                tableInsertCommand.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                tableInsertCommand.CommandText = "INSERT INTO " + QualifyTableName(DomainsTableSchema, DomainsTableName, true) + " (" + QuoteIdentifier(_domainFeatureClassNameColumn) + "," + QuoteIdentifier(_domainColumnNameColumn) + "," + QuoteIdentifier(_domainTypeColumn) + "," + QuoteIdentifier(_lutSchemaColumn) + "," + QuoteIdentifier(_lutNameColumn) + "," + QuoteIdentifier(_domainSplitPolicyColumn) + "," + QuoteIdentifier(_domainMergePolicyColumn) + ") VALUES (" + fClassParameter + "," + columnParameter + "," + typeParameter + "," + schemaParameter + "," + nameParameter + "," + splitPolicyParameter + "," + mergePolicyParameter + ")";
                tableInsertCommand.Parameters.Add(new NpgsqlParameter(fClassParameter, dbFClass.UnqualifiedName));
                tableInsertCommand.Parameters.Add(new NpgsqlParameter(columnParameter, FormatColumnName(field.Name, true)));
                tableInsertCommand.Parameters.Add(new NpgsqlParameter(typeParameter, EsriEnumValueToName(esriDomainType.esriDTCodedValue)));
                tableInsertCommand.Parameters.Add(new NpgsqlParameter(schemaParameter, dbFClass.LutSchema));
                tableInsertCommand.Parameters.Add(new NpgsqlParameter(nameParameter, dbFClass.LutName));
                tableInsertCommand.Parameters.Add(new NpgsqlParameter(splitPolicyParameter, EsriEnumValueToName(domain.SplitPolicy)));
                tableInsertCommand.Parameters.Add(new NpgsqlParameter(mergePolicyParameter, EsriEnumValueToName(domain.MergePolicy)));
                tableInsertCommand.ExecuteNonQuery();
            }

            //Create a new lookup table, either (in the case of a new domain) if it doesn't exist or (in the case of an existing domain) if an existing lut table was not used
            if (newLutTable)
            {
                // The lookup table is created only after the domains-table row is written, and
                // both run inside the same transaction, so a failure in either one rolls both back
                // when this class started the transaction.
                CreateLookupTable(dbFClass.LutSchema, dbFClass.LutName, field.Type);
            }

            //Get the data source's domain's last sort number
            //No error messages in message box in case of overwriting of existing domains
            //All domains were dropped previously so all domain creations should yield no errors
            int sortOrder = 1;
            using (NpgsqlCommand cmd = _dbConnection.CreateCommand())
            {
                cmd.Transaction = _dbTransaction;
                cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                cmd.CommandText = "SELECT MAX(" + QuoteIdentifier(_codedDomainSortOrderColumn) + ") FROM " + QualifyTableName(dbFClass.LutSchema, dbFClass.LutName, true);
                if (!(cmd.ExecuteScalar() is DBNull))
                {
                    // The first ExecuteScalar result is only checked for DBNull; this line runs
                    // the same MAX query again and casts it to int, so the sort column must come
                    // back as a 32-bit integer or the cast throws. New values are numbered after
                    // the highest existing one, so an existing table holding 1..5 gives sortOrder
                    // 6 for the first added pair.
                    sortOrder = ((int)cmd.ExecuteScalar()) + 1;
                }
            }

            //Fill the lookup table for the domain
            //No error messages in message box in case of overwriting of existing domains
            //All domains were dropped previously so all domain creations should yield no errors
            using (NpgsqlCommand tableInsertCommand = _dbConnection.CreateCommand()) //Command for adding domains
            {
                //The parameters are actually nested in the nested statements, provided as parameters instead of literals to prevent sql injection through data values
                string columnValueParameter = ParameterName(_codedDomainValueColumn);
                string columnNameParameter = ParameterName(_codedDomainNameColumn);
                string columnSortParameter = ParameterName(_codedDomainSortOrderColumn);

                tableInsertCommand.Transaction = _dbTransaction;
                // The INSERT ... SELECT ... WHERE COUNT(*) = 0 form skips a value-name pair that
                // is already in the lookup table, so refilling a reused table adds only the
                // missing pairs and never duplicates rows.
                tableInsertCommand.CommandText = "INSERT INTO " + QualifyTableName(dbFClass.LutSchema, dbFClass.LutName, true) + " (" + QuoteIdentifier(_codedDomainValueColumn) + "," + QuoteIdentifier(_codedDomainNameColumn) + "," + QuoteIdentifier(_codedDomainSortOrderColumn) + ") SELECT " + columnValueParameter + "," + columnNameParameter + "," + columnSortParameter + " WHERE (SELECT COUNT(*) FROM " + QualifyTableName(dbFClass.LutSchema, dbFClass.LutName, true) + " WHERE " + QuoteIdentifier(_codedDomainValueColumn) + " = " + columnValueParameter + " AND " + QuoteIdentifier(_codedDomainNameColumn) + " = " + columnNameParameter + ") = 0";
                tableInsertCommand.Parameters.Add(new NpgsqlParameter(columnValueParameter, ConvertEsriToDbFieldType(field.Type)));
                tableInsertCommand.Parameters.Add(new NpgsqlParameter(columnNameParameter, NpgsqlDbType.Varchar));
                tableInsertCommand.Parameters.Add(new NpgsqlParameter(columnSortParameter, NpgsqlDbType.Integer));


                //Insert each domain value
                for (int valueIndex = 0; valueIndex < codedDomain.CodeCount; valueIndex++)
                {
                    object codeValue = codedDomain.get_Value(valueIndex);
                    if (codeValue is string)
                    {
                        string columnValue = codeValue.ToString();
                        // String codes longer than 128 characters are cut to the first 128 before
                        // insertion; two codes that differ only after character 128 become the
                        // same value.
                        if (columnValue.Length > 128)
                        {
                            columnValue = columnValue.Substring(0, 128);
                            codeValue = columnValue;
                        }
                    }

                    tableInsertCommand.Parameters[columnValueParameter].Value = codeValue;

                    string codeName = codedDomain.get_Name(valueIndex);
                    // Names are cut to 128 characters the same way; the duplicate check in the
                    // INSERT compares the cut value, not the original name.
                    if (codeName.Length > 128)
                    {
                        codeName = codeName.Substring(0, 128);
                    }
                    tableInsertCommand.Parameters[columnNameParameter].Value = codeName;

                    // Sort numbers follow the domain's code order and continue from sortOrder; a
                    // pair skipped as a duplicate still uses up its number, so the stored sort
                    // values can have gaps.
                    tableInsertCommand.Parameters[columnSortParameter].Value = sortOrder + valueIndex;

                    tableInsertCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        ///  Creates a Geodatabase Range domain class. The range domain is returned by.
        /// <para>  Although the domain class is created here and stored in the domains table, currently enterprise geodatabase domains only contain coded value domains, so range domains are not used.</para>
        /// </summary>
        /// <param name="dbFClass">See definition in DbBaseClass class</param>
        /// <param name="domain">Class implementing IDomain interface</param>
        /// <param name="field">See definition in DbBaseClass class</param>
        private void CreateRangeDomain(DbFeatureClass dbFClass, IDomain domain, IField field)
        {
            IRangeDomain rangeDomain = (IRangeDomain)domain;

            //No error messages in message box in case of overwriting of existing domains
            //All domains were dropped previously so all domain creations should yield no errors
            using (NpgsqlCommand cmd = _dbConnection.CreateCommand()) //Command for adding domains
            {
                //The parameters are actually nested in the nested statements, provided as parameters instead of literals to prevent sql injection through data values
                string fClassParameter = ParameterName(_domainFeatureClassNameColumn);
                string columnParameter = ParameterName(_domainColumnNameColumn);
                string typeParameter = ParameterName(_domainTypeColumn);
                string minParameter = ParameterName(_rangeDomainMinValueColumn);
                string maxParameter = ParameterName(_rangeDomainMaxValueColumn);
                string splitPolicyParameter = ParameterName(_domainSplitPolicyColumn);
                string mergePolicyParameter = ParameterName(_domainMergePolicyColumn);

                cmd.Transaction = _dbTransaction;
                cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                cmd.CommandText = "INSERT INTO " + QualifyTableName(DomainsTableSchema, _domainsTableName, true) + " (" + QuoteIdentifier(_domainFeatureClassNameColumn) + "," + QuoteIdentifier(_domainColumnNameColumn) + "," + QuoteIdentifier(_domainTypeColumn) + "," + QuoteIdentifier(_rangeDomainMinValueColumn) + "," + QuoteIdentifier(_rangeDomainMaxValueColumn) + "," + QuoteIdentifier(_domainSplitPolicyColumn) + "," + QuoteIdentifier(_domainMergePolicyColumn) + ")VALUES (" + fClassParameter + "," + columnParameter + "," + typeParameter + "," + minParameter + "," + maxParameter + "," + splitPolicyParameter + "," + mergePolicyParameter + ")";
                cmd.Parameters.Add(new NpgsqlParameter(fClassParameter, dbFClass.UnqualifiedName));
                // The field name is used here as it is, while coded value domains store
                // FormatColumnName(field.Name, true).
                cmd.Parameters.Add(new NpgsqlParameter(columnParameter, field.Name));
                cmd.Parameters.Add(new NpgsqlParameter(typeParameter, EsriEnumValueToName(esriDomainType.esriDTRange)));

                // DateTime values are converted to a long value of UTC time.
                if (domain.FieldType == esriFieldType.esriFieldTypeDate)
                {
                    // Date ranges are stored as the Ticks of the UTC time (100-nanosecond units
                    // since 0001-01-01), converted from the local time zone, not as date values.
                    cmd.Parameters.Add(new NpgsqlParameter(minParameter, TimeZoneInfo.ConvertTimeToUtc((System.DateTime)rangeDomain.MinValue).Ticks));
                    cmd.Parameters.Add(new NpgsqlParameter(maxParameter, TimeZoneInfo.ConvertTimeToUtc((System.DateTime)rangeDomain.MaxValue).Ticks));
                }
                else
                {
                    cmd.Parameters.Add(new NpgsqlParameter(minParameter, rangeDomain.MinValue));
                    cmd.Parameters.Add(new NpgsqlParameter(maxParameter, rangeDomain.MaxValue));
                }

                cmd.Parameters.Add(new NpgsqlParameter(splitPolicyParameter, EsriEnumValueToName(domain.SplitPolicy)));
                cmd.Parameters.Add(new NpgsqlParameter(mergePolicyParameter, EsriEnumValueToName(domain.MergePolicy)));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        ///  Checks if the two domains match, including if there are identical LUT tables within the current session
        /// </summary>
        /// <param name="field">See definition in DbBaseClass class</param>
        /// <param name="fClass">See definition in DbBaseClass class</param>
        /// <param name="newCodedDomain">See definition in DbBaseClass class</param>
        /// <param name="lutSchema">See definition in DbBaseClass class</param>
        /// <param name="lutName">See definition in DbBaseClass class</param>
        /// <param name="showMsg">See definition in DbBaseClass class</param>
        /// <returns></returns>
        internal override bool IsSameDomain(IField field, IFeatureClass fClass, ICodedValueDomain newCodedDomain, string lutSchema, ref string lutName, bool showMsg)
        {
            try
            {
                if (field == null || fClass == null || _dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                {
                    return false;
                }

                if (String.IsNullOrEmpty(lutSchema))
                {
                    lutSchema = _userDefaultSchema;
                }

                IDomain newDomain = (IDomain)newCodedDomain;

                if (ObjectExistsTransaction(ObjectTypes.Both, lutSchema, lutName))
                {
                    using (NpgsqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }
                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        string lutSchemaParameter = ParameterName(_lutSchemaColumn);
                        string lutNameParameter = ParameterName("lutName");
                        string columNameParameter = ParameterName("columName");
                        // The split and merge policy columns are put into the SQL without quoting,
                        // but later rows are read by the _domain...Column names, so both names
                        // have to resolve to the same column.
                        cmd.CommandText =
                            "SELECT DISTINCT d." + DomainSplitPolicyColumn + ",d." + DomainMergePolicyColumn + ",t.typname AS " + QuoteIdentifier("DATA_TYPE") +
                            "FROM pg_namespace n JOIN pg_class c ON n.oid = c.relnamespace JOIN pg_attribute a ON c.oid = a.attrelid JOIN pg_type t ON a.atttypid = t.oid JOIN " + QualifyTableName(DomainsTableSchema, DomainsTableName, true) + " d ON n.nspname = d.lutschema AND c.relname = d.lutname WHERE a.attname = " + columNameParameter + " AND d.lutschema = " + lutSchemaParameter + " AND d.lutname = " + lutNameParameter;
                        cmd.Parameters.Add(new NpgsqlParameter(lutSchemaParameter, UnquoteIdentifier(lutSchema)));
                        cmd.Parameters.Add(new NpgsqlParameter(lutNameParameter, UnquoteIdentifier(lutName)));
                        cmd.Parameters.Add(new NpgsqlParameter(columNameParameter, UnquoteIdentifier(_codedDomainValueColumn)));

                        using (NpgsqlDataAdapter domainPropertiesTableAdapter = new NpgsqlDataAdapter(cmd))
                        {
                            DataTable table = new DataTable();
                            domainPropertiesTableAdapter.Fill(table);

                            if (table.Rows.Count > 0) //Existing domain, but different domain properties
                            {
                                DataRow row = table.Rows[0];
                                // A matching lookup table with different split or merge policies,
                                // or a different value type, is never reused; a fresh unique name
                                // is picked and the caller creates a new table. The type check is
                                // a prefix test against pg_type.typname in lower case.
                                if (newDomain.SplitPolicy != EsriEnumNameToValue<esriSplitPolicyType>(row[_domainSplitPolicyColumn].ToString()) ||
                                    newDomain.MergePolicy != EsriEnumNameToValue<esriMergePolicyType>(row[_domainMergePolicyColumn].ToString()) ||
                                    !ConvertEsriToDbFieldType(newDomain.FieldType).ToLower().StartsWith(row["DATA_TYPE"].ToString()))
                                {
                                    lutName = GetUniqueTableName(lutSchema, lutName);
                                    return false;
                                }
                            }
                            table.Dispose();
                        }
                    }

                    //Get the existing lut table's value-name pairs
                    using (NpgsqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }
                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        cmd.CommandText = "SELECT " + QuoteIdentifier(_codedDomainValueColumn) + "," + QuoteIdentifier(_codedDomainNameColumn) + " FROM " + QualifyTableName(lutSchema, lutName, true) + " ORDER BY " + QuoteIdentifier(_codedDomainSortOrderColumn);
                        DataTable table = new DataTable();
                        table.CaseSensitive = true;
                        NpgsqlDataAdapter domainTableAdapter = new NpgsqlDataAdapter(cmd);
                        domainTableAdapter.FillSchema(table, SchemaType.Source);
                        // The value-name pair is made the primary key so that Rows.Find can look
                        // up a pair; with CaseSensitive set, names that differ only in letter case
                        // count as different.
                        table.PrimaryKey = new DataColumn[] { table.Columns[_codedDomainValueColumn], table.Columns[_codedDomainNameColumn] };
                        domainTableAdapter.Fill(table);

                        string msg;
                        // When the domain has more codes than the table has rows, the table can
                        // only be reused if every one of its pairs is in the domain; any row with
                        // no match in the domain rules it out.
                        if (newCodedDomain.CodeCount > table.Rows.Count)
                        {
                            var codeList = new List<object[]>();
                            for (int codeIndex = 0; codeIndex < newCodedDomain.CodeCount; codeIndex++)
                            {
                                codeList.Add(new object[] { newCodedDomain.get_Value(codeIndex), newCodedDomain.get_Name(codeIndex) });
                            }

                            //Any value-name pair of the lookup table missing from the domain => incompatible domain
                            if ((from er in table.Rows.Cast<DataRow>()
                                 join nr in codeList on new { Value = er[_codedDomainValueColumn], Name = er[_codedDomainNameColumn] } equals new { Value = nr[0], Name = nr[1] } into temp
                                 from t in temp.DefaultIfEmpty()
                                 where t == null
                                 select er).Any())
                            {
                                lutName = GetUniqueTableName(lutSchema, lutName);
                                return false;
                            }
                            msg = "The lookup table " + QualifyTableName(lutSchema, lutName, true) + " in the database contains all the value-name pairs of the domain " + QuoteIdentifier(newDomain.Name) + " of feature class " + QuoteIdentifier(fClass.AliasName) + ".";

                        }
                        //Compare the values
                        else
                        {
                            // Otherwise every domain pair must already be in the table. An equal
                            // count with all pairs found means the two sets match exactly.
                            for (int codeIndex = 0; codeIndex < newCodedDomain.CodeCount; codeIndex++)
                            {
                                if (table.Rows.Find(new object[] { newCodedDomain.get_Value(codeIndex), newCodedDomain.get_Name(codeIndex) }) == null)
                                {
                                    lutName = GetUniqueTableName(lutSchema, lutName);
                                    return false;
                                }
                            }
                            msg = "The domain " + QuoteIdentifier(newDomain.Name) + " of feature class " + QuoteIdentifier(fClass.AliasName) + " contains all the value-name pairs in lookutp table " + QualifyTableName(lutSchema, lutName, true) + " in the database.";
                        }

                        table.Dispose();
                        domainTableAdapter.Dispose();
                        cmd.Dispose();

                        // With showMsg false the table is reused without asking; the dialog
                        // defaults to No, which picks a new unique table name.
                        if (!showMsg || MessageBox.Show(msg + "\n\nDo you want to use the existing lookup table " + QualifyTableName(lutSchema, lutName, true) + " for the domain of field " + QuoteIdentifier(field.Name) + "?", Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            return true;
                        }
                        else //User wants a new lut table
                        {
                            lutName = GetUniqueTableName(lutSchema, lutName);
                            return false;
                        }
                    }
                }
            }
            catch
            {
                // Outside a transaction a failed lookup is treated as "not the same domain" so a
                // new table gets made; inside a transaction the error is rethrown so the caller
                // can roll back.
                if (_dbTransaction == null) //Not editing and not using an existing template
                {
                    return false;
                }
                else
                {
                    throw;
                }
            }
            return false;
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Checks the syntax of an SQL statement. If a live database connection exists, the SQL syntax is verified against the data source,
        /// otherwise simple syntax structure verifications are performed.
        /// </summary>
        /// <param name="sql">See definition in DbBaseClass class</param>
        internal override string VerifySyntax(string sql)
        {
            if (_dbConnection == null || (_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
            {
                return "No database connection";
            }

            // As in CreateDomains, only a transaction begun here is committed or rolled back here,
            // so the temporary view never outlives a failed check.
            bool startedTransaction = _dbTransaction == null;
            string msgStr = string.Empty;
            try
            {
                string viewSchema;
                string viewName;
                string command;

                //Before using the view definition components, make sure the input string has all three mandatory components: schema, table name and SQL statement
                if (startedTransaction)
                {
                    _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);
                }
                List<SqlViewStatementElement> viewStatementElements = AnalyzeViewDefinition(sql);
                viewSchema = GetViewDefinitionElement("ViewSchema", viewStatementElements);
                if (string.IsNullOrEmpty(viewSchema))
                {
                    viewSchema = _userDefaultSchema;
                }
                viewName = GetViewDefinitionElement("ViewName", viewStatementElements);
                command = GetViewDefinitionElement("Command", viewStatementElements).ToUpper();

                switch (command)
                {
                    // An empty command means the text is a plain SELECT; it passes only when every
                    // element other than SelectStatement and ViewSchema is empty.
                    case "": //Not a legal sql view statement, we cannot type the The SQL Statement Preview box to be SQL view definitions in case of no DBMS sql view definition syntax checks, so test if it is valid sql select statement
                        {
                            foreach (SqlViewStatementElement statementElement in viewStatementElements)
                            {
                                if (statementElement.Name != "SelectStatement" && statementElement.Name != "ViewSchema" && !string.IsNullOrEmpty(statementElement.Value))
                                {
                                    throw new Exception("Syntax error.");
                                }
                            }
                        }
                        break;
                    case "CREATE":
                        if (string.IsNullOrEmpty(viewName))
                        {
                            throw new Exception("No view name supplied.");
                        }
                        if (ObjectExistsTransaction(ObjectTypes.View, viewSchema, viewName))
                        {
                            throw new Exception(string.Format("Cannot create view {0}.{1}.{2}An object named {0}.{1} already exists.", QuoteIdentifier(viewSchema), QuoteIdentifier(viewName), Environment.NewLine));
                        }
                        break;
                    case "CREATE OR REPLACE":
                        if (string.IsNullOrEmpty(viewName))
                        {
                            throw new Exception("No view name supplied.");
                        }
                        break;
                    case "ALTER":
                        if (string.IsNullOrEmpty(viewName))
                        {
                            throw new Exception("No view name supplied.");
                        }
                        if (!ObjectExistsTransaction(ObjectTypes.View, viewSchema, viewName))
                        {
                            throw new Exception(string.Format("Cannot alter view {0}.{1}.{2}View does not exist.", QuoteIdentifier(viewSchema), QuoteIdentifier(viewName), Environment.NewLine));
                        }
                        break;
                    default:
                        throw new Exception("Syntax error.");
                }

                //If the syntax is OK, test the statement by creating a test view based on the definition 
                Random rnd = new Random(Convert.ToInt32(DateTime.Now.Ticks >> 32));
                viewName = string.Format("arcsql_temp_{0}", rnd.Next()); //Default to create command, because we cannot type the "SQL Statement Preview box" to be legal since ArcSQL allows selecting an existing view definition and edit it for creating a new view
                SetViewDefinitionElement("Command", "CREATE", ref viewStatementElements);
                sql = ComposeViewDefinition(ref viewStatementElements, null, viewName); //Change command CREATE or ALTER to create

                msgStr = CreateView(sql, _userDefaultSchema, viewName);

                if (string.IsNullOrEmpty(msgStr))
                {
                    //Make sure the view has a unique ID
                    IEnumerable<DataRow> sqlViewColumns = (from er in GetColumns(_userDefaultSchema, viewName).AsEnumerable() where !er.IsNull("SPECIAL_COLUMN") orderby er.Field<int>("INDEX_TYPE") select er);
                    // The new view has to expose an integer Id column and a geometry column; if
                    // either is missing, the check throws, the transaction it began is rolled
                    // back, and that removes the view.
                    if (sqlViewColumns.Where(r => r.Field<string>("SPECIAL_COLUMN").Equals("Id")).Count() == 0)
                    {
                        throw new Exception("View has no Integer key column.");
                    }
                    if (sqlViewColumns.Where(r => r.Field<string>("SPECIAL_COLUMN").Equals("geometry")).Count() == 0)
                    {
                        throw new Exception("View has no geometry column.");
                    }

                    try
                    {
                        using (NpgsqlCommand cmd = _dbConnection.CreateCommand())
                        {
                            cmd.Transaction = _dbTransaction;
                            cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                            cmd.CommandText = string.Format("DROP VIEW {0}", QualifyTableName(_userDefaultSchema, viewName, true));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        // This message is lost because the outer catch replaces msgStr with
                        // e.Message.
                        msgStr = "SQL syntax verified against the data source.\n" + e.Message;
                        throw;
                    }
                }

                if (startedTransaction)
                {
                    _dbTransaction.Commit();
                    _dbTransaction = null;
                }
            }
            catch (Exception e)
            {
                msgStr = e.Message;
                // Inside the caller's transaction the error is rethrown rather than returned; in a
                // transaction begun here the message is returned after the rollback.
                if (startedTransaction)
                {
                    // Attempt to roll back the transaction. 
                    _dbTransaction.Rollback();
                    _dbTransaction = null;
                }
                else
                {
                    throw;
                }
            }
            return msgStr;
        }

        /// <summary>
        /// Creates a view in the data source, overwriting an existing one if there is one, using the SQL statement as a definition.
        /// </summary>
        /// <param name="sql">See definition in DbBaseClass class</param>
        /// <param name="viewSchema">See definition in DbBaseClass class</param>
        /// <param name="viewName">See definition in DbBaseClass class</param>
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
                using (NpgsqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }

                    cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;

                    //Recompose the valid SQL view statement
                    List<SqlViewStatementElement> viewStatementElements = AnalyzeViewDefinition(sql);
                    if (!string.IsNullOrEmpty(viewSchema)) //Override user input view schema
                    {
                        SetViewDefinitionElement("ViewSchema", viewSchema, ref viewStatementElements);
                    }
                    // Index 2 is taken to hold the view name; this works only with the six-element
                    // layout that AnalyzeViewDefinition produces.
                    if (!viewStatementElements[2].Value.Equals(viewName)) //ViewName sets to view's name
                    {
                        SetViewDefinitionElement("ViewName", viewName, ref viewStatementElements);
                    }
                    cmd.CommandText = ComposeViewDefinition(ref viewStatementElements);

                    //Create view in data source
                    cmd.ExecuteNonQuery();
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                // Inside a transaction the failure is rethrown so the caller can roll back;
                // outside one the message is returned, and an empty string means the view was
                // created.
                if (_dbTransaction != null)
                {
                    throw new Exception(e.Message);
                }
                return e.Message;
            }
        }
        #endregion

        /// <summary>
        /// Returns the value of an SQL statement element
        /// </summary>
        /// <param name="name">The statement element to retrieve: "ViewSchema","ViewName","SqlViewDefinition" </param>
        /// <param name="viewStatementElements"></param>
        internal override string GetViewDefinitionElement(string name, List<SqlViewStatementElement> viewStatementElements)
        {
            // Fewer than six elements means the definition could not be parsed, and null is
            // returned.
            if (string.IsNullOrEmpty(name) || viewStatementElements == null || viewStatementElements.Count < 6)
            {
                return null;
            }

            // The name to search for goes through the _viewElementName field to the FindIndex
            // predicate, so these calls are not reentrant.
            _viewElementName = name;
            int index = viewStatementElements.FindIndex(FindSqlViewStatementElementByName);
            if (index != -1)
            {
                return viewStatementElements[index].Value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sets a new value for an SQL statement element. 
        /// If a name/value pair exists, the new value overwrites the existing one, otherwise the element is added to the list
        /// </summary>
        /// <param name="name">The name of the statement element that should receive the updated value: "ViewSchema","ViewName","SqlViewDefinition" </param>
        /// <param name="newValue">The new value</param>
        /// <param name="viewStatementElements"></param>
        internal override void SetViewDefinitionElement(string name, string newValue, ref List<SqlViewStatementElement> viewStatementElements)
        {
            // Only a list of exactly six elements is changed; a name that is not in the list is
            // ignored and nothing is added, whatever the summary says.
            if (string.IsNullOrEmpty(name) || viewStatementElements == null || viewStatementElements.Count != 6)
            {
                return;
            }

            _viewElementName = name;
            int index = viewStatementElements.FindIndex(FindSqlViewStatementElementByName);

            if (index != -1)
            {
                viewStatementElements[index] = new SqlViewStatementElement(name, newValue);
            }
        }
    }
}

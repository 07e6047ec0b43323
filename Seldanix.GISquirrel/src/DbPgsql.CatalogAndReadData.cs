using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.ADF;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Npgsql;

namespace Seldanix.GISquirrel
{
   /// <summary>
   /// PostgreSQL/PostGIS database class.
   /// </summary>
   internal partial class DbPgsql : DbBaseClass
   {
      /// <summary>
      /// Acquire a list of tables from the specified schema.
      /// </summary>
      /// <param name="schemaName">Name of the schema.</param>
      /// <returns>A list of tables from the specified schema.</returns>
      internal override DataTable GetTables(string schemaName)
      {
         try
         {
            if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
            {
               using (var cmd = _dbConnection.CreateCommand())
               {
                  if (_dbTransaction != null)
                  {
                     cmd.Transaction = _dbTransaction;
                  }

                  //Define a command timeout in seconds
                  cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;

                  //Acquire the string representation of the geometry and geography types
                  var geoType = ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeGeometry);

                  //Since the string representation of the geometry and geography types are actually user-defined types, they won't have any schema designation, so a regular expression is formatted to match any potential schema representation, so just in case it is qualified, we have to strip off any schema designation
                  if (!geoType.StartsWith("ST_", StringComparison.InvariantCultureIgnoreCase))
                  {
                     geoType = "(ST_)*" + geoType;
                  }
                  else
                  {
                     geoType = "(ST_)*" + geoType.Remove(0, 3);
                  }

                  var schemaNameParam = ParameterName("schemaName");
                  //Central to this function is the UDT list acquired above, all other system catalog lists are a means to this end. Basically we are only looking to see if this table or view has any columns at all of the geometry or geography type
                  cmd.CommandText = string.Format(
                     @"SELECT
  DISTINCT
  c.relname AS ""TABLE_NAME""
FROM
  pg_attribute a
JOIN pg_type t ON a.atttypid = t.oid
JOIN pg_class c ON a.attrelid = c.oid
JOIN pg_namespace n ON c.relnamespace = n.oid
WHERE
  c.relkind IN('r','v','m')
  AND NOT a.attisdropped
  AND t.typname ~* '{0}'
  AND n.nspname = {1}",
                     geoType,
                     schemaNameParam);
                  cmd.Parameters.Add(new NpgsqlParameter(schemaNameParam, schemaName));

                  using (var da = new NpgsqlDataAdapter(cmd))
                  {
                     var dt = new DataTable("Tables") { CaseSensitive = true };
                     dt.Columns.Add(new DataColumn("TABLE_NAME", typeof(string)));
                     dt.PrimaryKey = new[] { dt.Columns[0] };
                     da.Fill(dt);
                     return dt;
                  }
               }   //using
            }   //if
         }   //try
         catch { }
         //Return null if no connection is open or if an exception is thrown
         return null;
      }

      /// <summary>
      /// Gets the columns.
      /// </summary>
      /// <param name="schemaName">Name of the schema.</param>
      /// <param name="tableName">Name of the table or view.</param>
      /// <returns>DataTable.</returns>
      internal override DataTable GetColumns(string schemaName, string tableName)
      {
         /// <summary>
         /// The variable to return.
         /// </summary>
         var dt = new DataTable("Columns") { CaseSensitive = true };
         dt.Columns.Add(new DataColumn("COLUMN_NAME", typeof(string)));
         dt.Columns.Add(new DataColumn("DATA_TYPE", typeof(string)));
         dt.Columns.Add(new DataColumn("INDEX_TYPE", typeof(int)));
         dt.Columns.Add(new DataColumn("SPECIAL_COLUMN", typeof(string)));
         dt.PrimaryKey = new[] { dt.Columns[0] };

         ///There are basically 3 cases, 1) The "table" is actually a regular table, in which case we can grab all the columns and proceed, 2) The "table" is actually a view based on a single real spatial table, in which case we have to grab the columns of both the table and the view and combine the results, since we are only supporting spatial views based on a single table, we can just look for indexes on any columns that don't show up in the table column results, 3) This one, unfortunately is actually quite common, the "table" is actually a view that gets its columns for multiple tables, in this case we have to tap into the system catalogs and perform the same powerful query that generates the CREATE VIEW statement, so we can properly decern the columns from the tables they are derived from, then from there, figure out their index status and whether they are the geometry or not 
         try
         {
            if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
            {
               //Acquire the string representation of the geometry and geography types
               var geoType = ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeGeometry);

               //Since the string representation of the geometry and geography types are actually user-defined types, they won't have any schema designation, so a regular expression is formatted to match any potential schema representation, so just in case it is qualified, we have to strip off any schema designation
               if (!geoType.StartsWith("ST_", StringComparison.InvariantCultureIgnoreCase))
               {
                  geoType = "(ST_)*" + geoType;
               }
               else
               {
                  geoType = "(ST_)*" + geoType.Remove(0, 3);
               }

               using (var cmd = _dbConnection.CreateCommand())
               {
                  if (_dbTransaction != null)
                  {
                     cmd.Transaction = _dbTransaction;
                  }

                  //Define a command timeout in seconds
                  cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;

                  var schemaNameParam = ParameterName("schemaName");
                  var objectNameParam = ParameterName("objectName");
                  var geoTypeParam = ParameterName("geoType");

                  if (Properties.Settings.Default.AllowComputedViewKeys)
                  {
                     cmd.CommandText = string.Format(
                        @"SELECT 
  a.attname AS ""COLUMN_NAME""
  ,t.typname AS ""DATA_TYPE""
  ,{3} AS ""INDEX_TYPE""
  ,CASE WHEN t.typname IN('int2', 'int4', 'integer', 'serial') THEN 'Id'
  WHEN t.typname ~* {4} THEN 'geometry'
  END AS ""SPECIAL_COLUMN""
FROM
  pg_attribute a
JOIN pg_class c ON a.attrelid = c.oid
JOIN pg_namespace n ON c.relnamespace = n.oid
JOIN pg_type t ON a.atttypid = t.oid
WHERE
  a.attnum > {0}
  AND NOT a.attisdropped
  AND n.nspname = {1}
  AND c.relname = {2}
ORDER BY a.attnum",
                        -1,
                        schemaNameParam,
                        objectNameParam,
                        3,
                        geoTypeParam);
                  }

                  else
                  {
                     cmd.CommandText = string.Format(
                        @"WITH ctet AS (
  SELECT 
     pg_get_triggerdef(t.oid,false) as tdef
   FROM
     pg_trigger t
   JOIN pg_class c ON t.tgrelid = c.oid
   JOIN pg_namespace nsp ON c.relnamespace = nsp.oid
   WHERE
     nsp.nspname = {0} AND c.relname = {1}),
cter AS (
  SELECT 
     pg_get_ruledef(r.oid,false) AS rdef
   FROM
     pg_rewrite r
   JOIN pg_class c ON r.ev_class = c.oid
   JOIN pg_namespace nsp ON c.relnamespace = nsp.oid
   WHERE
     nsp.nspname = {0} AND c.relname = {1}),
ctetsum AS (SELECT
   sum(CASE WHEN tdef ~* 'INSTEAD\s+OF\s+(.+)*(OR\s+)*INSERT\s' THEN 1 ELSE 0 END) AS ni,
   sum(CASE WHEN tdef ~* 'INSTEAD\s+OF\s+(.+)*(OR\s+)*UPDATE\s' THEN 1 ELSE 0 END) AS nu,
   sum(CASE WHEN tdef ~* 'INSTEAD\s+OF\s+(.+)*(OR\s+)*DELETE\s' THEN 1 ELSE 0 END) AS nd
     FROM ctet),
ctersum AS (SELECT
   SUM(CASE WHEN rdef ~* 'ON\s+INSERT\s+TO\s+{2}\s+(WHERE.+)*DO\s+INSTEAD\s*\(*' THEN 1 ELSE 0 END) AS ni,
   sum(CASE WHEN rdef ~* 'ON\s+UPDATE\s+TO\s+{2}\s+(WHERE.+)*DO\s+INSTEAD\s*\(*' THEN 1 ELSE 0 END) AS nu,
   sum(CASE WHEN rdef ~* 'ON\s+DELETE\s+TO\s+{2}\s+(WHERE.+)*DO\s+INSTEAD\s*\(*' THEN 1 ELSE 0 END) AS nd
     FROM cter),
cte AS (SELECT
     CASE WHEN coalesce(ctetsum.ni,0) + coalesce(ctersum.ni,0) > 0 THEN 1 ELSE 0 END
     + CASE WHEN coalesce(ctetsum.nu,0) + coalesce(ctersum.nu,0) > 0 THEN 1 ELSE 0 END
     + CASE WHEN coalesce(ctetsum.nd,0) + coalesce(ctersum.nd,0) > 0 THEN 1 ELSE 0 END AS n
  FROM ctetsum,ctersum)

SELECT
  td1.attname AS ""COLUMN_NAME""
  ,td1.typname AS ""DATA_TYPE""
  ,coalesce(td1.index_type,td2.index_type,{5}) AS  ""INDEX_TYPE""
  ,coalesce(td1.special_column,td2.special_column) AS ""SPECIAL_COLUMN""
FROM
(SELECT
   n.nspname,
   c.relname,
   a.attname,
   t.typname,
   indexes.index_type,
   CASE WHEN a.attnotnull AND t.typname IN ('int2','int4','integer','serial') THEN 'Id'
     WHEN t.typname ~* {7} THEN 'geometry' END AS special_column,
   a.attnum
 FROM
   pg_attribute a
JOIN pg_class c ON a.attrelid = c.oid
JOIN pg_namespace n ON c.relnamespace = n.oid
JOIN pg_type t ON a.atttypid = t.oid
LEFT JOIN
  (SELECT
    n.nspname,c.relname,a.attname,
    CASE WHEN ind.indisprimary THEN {3} WHEN indisunique THEN {4} ELSE {5} END AS index_type
   FROM
    pg_index ind
   JOIN pg_class c ON ind.indrelid = c.oid
   JOIN pg_attribute a ON ind.indrelid = a.attrelid AND ind.indkey[0] = a.attnum
   JOIN pg_namespace n ON c.relnamespace = n.oid
   WHERE
     (ind.indisprimary OR ind.indisunique) AND ind.indnatts = 1
     ) indexes
     ON n.nspname = indexes.nspname AND c.relname = indexes.relname
     AND a.attname = indexes.attname
WHERE
  a.attnum > {6}
  AND NOT a.attisdropped
  AND n.nspname = {0}
  AND c.relname = {1}
  ) td1
LEFT JOIN
(SELECT
  views.table_schema
  ,views.table_name
  ,views.column_name
  ,views.data_type
  ,indexes.index_type
  ,'Id'::text AS special_column
FROM
  (SELECT
    DISTINCT
    nv.nspname AS view_schema,
    v.relname AS view_name,
    nt.nspname AS table_schema,
    t.relname AS table_name,
    a.attname AS column_name,
    ty.typname AS data_type
    FROM cte,pg_namespace nv,pg_class v,pg_depend dv,pg_depend dt,pg_class t,pg_namespace nt,pg_attribute a,pg_type ty
    WHERE
      nv.oid = v.relnamespace
      AND v.relkind IN ('v','m')
      AND v.oid = dv.refobjid
      AND dv.refclassid = ('pg_class'::regclass)::oid
      AND dv.classid = ('pg_rewrite'::regclass)::oid
      AND dv.deptype = 'i'
      AND dv.objid = dt.objid
      AND dv.refobjid <> dt.refobjid
      AND dt.classid = ('pg_rewrite'::regclass)::oid
      AND dt.refclassid = ('pg_class'::regclass)::oid
      AND dt.refobjid = t.oid
      AND t.relnamespace = nt.oid
      AND t.relkind = ANY(ARRAY['r','v','m','f'])
      AND t.oid = a.attrelid
      AND dt.refobjsubid = a.attnum
      AND a.atttypid = ty.oid
      AND NOT a.attisdropped
      AND ty.typname IN ('int2','int4','integer','serial')
      AND nv.nspname = {0}
      AND v.relname = {1}
      AND (cte.n = {5} OR (SELECT count(*) FROM (SELECT DISTINCT nv.nspname,v.relname,nt.nspname,t.relname FROM pg_namespace nv,pg_class v,pg_depend dv,pg_depend dt,pg_class t,pg_namespace nt WHERE
      nv.oid = v.relnamespace
      AND v.relkind IN ('v','m')
      AND v.oid = dv.refobjid
      AND dv.refclassid = ('pg_class'::regclass)::oid
      AND dv.classid = ('pg_rewrite'::regclass)::oid
      AND dv.deptype = 'i'
      AND dv.objid = dt.objid
      AND dv.refobjid <> dt.refobjid
      AND dt.classid = ('pg_rewrite'::regclass)::oid
      AND dt.refclassid = ('pg_class'::regclass)::oid
      AND dt.refobjid = t.oid
      AND t.relnamespace = nt.oid
      AND t.relkind = ANY(ARRAY['r','v','m','f'])
      AND nv.nspname = {0}
      AND v.relname = {1}
      ) td ) = 1)
      {8}
      ) views
{9}
(SELECT
    n.nspname,c.relname,a.attname,
    CASE WHEN ind.indisprimary THEN {3} WHEN indisunique THEN {4} ELSE {5} END AS index_type
   FROM
    pg_index ind
   JOIN pg_class c ON ind.indrelid = c.oid
   JOIN pg_attribute a ON ind.indrelid = a.attrelid AND ind.indkey[0] = a.attnum
   JOIN pg_namespace n ON c.relnamespace = n.oid
   WHERE
     (ind.indisprimary OR ind.indisunique) AND ind.indnatts = 1
    AND NOT a.attisdropped
     ) indexes
     ON views.table_schema = indexes.nspname AND views.table_name = indexes.relname
     AND views.column_name = indexes.attname
     {10}
  ) td2
ON td1.attname = td2.column_name ORDER BY attnum",
                        schemaNameParam,
                        objectNameParam,
                        (UnquoteIdentifier(tableName) ?? string.Empty).Replace("'", "''"),
                        1,
                        2,
                        3,
                        0,
                        geoTypeParam,
                        Properties.Settings.Default.AllowComputedViewKeys ? @"UNION (WITH " + InformationSchemaColumnsCte + ", " + InformationSchemaViewColumnUsageCte + @"
SELECT
               col.table_schema AS view_schema,
               col.table_name AS view_name,
               NULL AS table_schema,
               NULL AS table_name,
               col.column_name,
               col.data_type
   FROM col
   LEFT OUTER JOIN vcu ON col.table_catalog = vcu.view_catalog AND vcu.table_schema = vcu.view_schema AND col.table_name = vcu.view_name AND col.column_name = vcu.column_name
   WHERE col.table_schema = " + schemaNameParam +
                        " AND col.table_name = " + objectNameParam + " AND vcu.column_name IS NULL)" : string.Empty,
                        Properties.Settings.Default.AllowComputedViewKeys ? "LEFT JOIN " : "JOIN ",
                        Properties.Settings.Default.AllowComputedViewKeys ? string.Empty : "WHERE views.table_name IS NULL OR indexes.index_type < 3");
                  }

                  cmd.Parameters.Add(new NpgsqlParameter(schemaNameParam, schemaName));
                  cmd.Parameters.Add(new NpgsqlParameter(objectNameParam, tableName));
                  cmd.Parameters.Add(new NpgsqlParameter(geoTypeParam, geoType));

                  using (var da = new NpgsqlDataAdapter(cmd))
                     da.Fill(dt);
               }
            }
         }
         catch { }

         return dt;

      }



      /// <summary>
      /// Gets the index definitions and their respective columns.
      /// </summary>
      /// <param name="schemaName">Name of the schema.</param>
      /// <param name="tableName">Name of the table or view.</param>
      /// <returns>Dictionary&lt;System.String, KeyValuePair&lt;System.Boolean, System.String[]&gt;&gt;.</returns>
      internal override Dictionary<string, KeyValuePair<bool, string[]>> GetIndexes(string schemaName
            , string tableName)
      {
         /// <summary>
         /// The value to return.
         /// </summary>
         var indexDict = new Dictionary<string, KeyValuePair<bool, string[]>>();
         //Transient connections thrown into the mix here
         var priorState = _dbConnection.State;
         try
         { 
            if ((priorState & ConnectionState.Open) != ConnectionState.Open)
            {
               _dbConnection.Open();
            }

            using (var cmd = _dbConnection.CreateCommand())
            {
               if (_dbTransaction != null)
               {
                  cmd.Transaction = _dbTransaction;
               }

               var schemaNameParam = ParameterName("schemaName");
               var tableNameParam = ParameterName("tableName");

               //Lifted from http://www.dbforums.com/postgresql/1670393-list-only-indexes-table.html with minor modifications
               cmd.CommandText = string.Format(
                  @"SELECT
  cli.relname AS index_name,
  att.attname AS column_name,
  indisprimary OR indisunique AS is_unique
FROM
  pg_index ix
JOIN pg_class clt ON ix.indrelid = clt.oid
JOIN pg_class cli ON ix.indexrelid = cli.oid
JOIN pg_namespace nsp ON clt.relnamespace = nsp.oid
JOIN pg_attribute att ON att.attrelid = clt.oid AND att.attnum = ANY(ix.indkey)
WHERE
  nsp.nspname = {0}
  AND clt.relname = {1}
ORDER BY
  cli.relname,
  att.attnum",
                  schemaNameParam,
                  tableNameParam);
               cmd.Parameters.AddWithValue(schemaNameParam, schemaName);
               cmd.Parameters.AddWithValue(tableNameParam, tableName);

               using (var da = new NpgsqlDataAdapter(cmd))
               {
                  var dt = new DataTable();
                  da.Fill(dt);

                  indexDict = dt.AsEnumerable()
                     .GroupBy<DataRow, string>(r => r.Field<string>("index_name"))
                     .ToDictionary(
                     a => a.Key,
                     a => new KeyValuePair<bool, string[]>(a.First().Field<bool>(2), a.Select(r => r.Field<string>("column_name")).ToArray()));

                  return indexDict;
               }
            }   //using
         }   //try
         catch { }
         finally
         {
            if (priorState == ConnectionState.Closed && _dbConnection != null && _dbConnection.State != ConnectionState.Closed)
            {
               _dbConnection.Close();
            }
         }

         //Return an "empty" set if no connection is open or if an exception is thrown
         return indexDict;
      }

      /// <summary>
      /// Returns layer names from database with connection properties.
      /// </summary>
      /// <returns>List&lt;System.String&gt;.</returns>
      internal override List<string> DatasetNames()
      {
         /// <summary>
         /// The _Layer names
         /// </summary>
         var layerNames = new List<string>();

         if (_dbConnection != null)
         {
            //Transient connections thrown into the mix here
            var priorState = _dbConnection.State;
            try
            {
               if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
               {
                  _dbConnection.Open();
               }

               using (var cmd = _dbConnection.CreateCommand())
               {
                  if (_dbTransaction != null)
                  {
                     cmd.Transaction = _dbTransaction;
                  }

                  //Define a command timeout in seconds
                  cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                  //Only list feature classes whose underlying object exists
                  cmd.CommandText = "SELECT t1." + QuoteIdentifier(_featureClassNameColumn) + " FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true) +
                                    " t1 JOIN pg_class c ON t1." + QuoteIdentifier(_featureClassDataSourceColumn) + " = c.relname" +
                                    " JOIN pg_namespace n ON c.relnamespace = n.oid AND t1." + QuoteIdentifier(_featureClassDataSourceSchemaColumn) + " = n.nspname";
                  using (var dr = cmd.ExecuteReader())
                  {
                     while (dr.Read())
                     {
                        layerNames.Add(dr[_featureClassNameColumn].ToString());
                     }
                     dr.Close();
                  }   //using
               }   //using
            }   //try
            catch { }
            finally
            {
               if (priorState == ConnectionState.Closed && _dbConnection != null && _dbConnection.State != ConnectionState.Closed)
               {
                  _dbConnection.Close();
               }
            }
         }   //if

         return layerNames;
      }

      /// <summary>
      /// Acquires details about a given layer name from database.
      /// </summary>
      /// <param name="dbFeatureClassName">Name of the layer.</param>
      /// <returns>Details of the table or null.</returns>
      internal override DbFeatureClass DatasetDetails(string dbFeatureClassName)
      {
         /// <summary>
         /// The class to return.
         /// </summary>
         var dbFClass = new DbFeatureClass(_connectionFile);

         try
         {
            if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
            {
               using (var cmd = _dbConnection.CreateCommand())
               {
                  if (_dbTransaction != null)
                  {
                     cmd.Transaction = _dbTransaction;
                  }

                  //Define a command timeout in seconds
                  cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;

                  var spatialindex = "spatialindex";
                  var fClassNameParam = ParameterName(_featureClassNameColumn);
                  cmd.CommandText = "SELECT *,NULL AS " + spatialindex + " FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true) +
                                    " WHERE " + QuoteIdentifier(_featureClassNameColumn) + " = " + fClassNameParam;

                  dbFClass.Name = dbFeatureClassName;
                  cmd.Parameters.Add(new NpgsqlParameter(fClassNameParam, dbFClass.UnqualifiedName));
                  using (var dr = cmd.ExecuteReader())
                  {
                     if (dr.Read())
                     {
                        dbFClass.DataSourceSchema = dr[_featureClassDataSourceSchemaColumn].ToString();
                        dbFClass.Name = dbFeatureClassName;  //The reverse way we will be called all the time
                        dbFClass.EditingGroup = dr[_featureClassEditingGroupColumn].ToString();
                        dbFClass.DataSource = dr[_featureClassDataSourceColumn].ToString();
                        dbFClass.DataSourceType = ConvertDataSourceTypeToDataSourceEnum(dr[_featureClassDataSourceTypeColumn].ToString());
                        dbFClass.IdColumn = dr[_featureClassIdColumnColumn].ToString();
                        dbFClass.GeometryColumn = dr[_featureClassGeometryColumnColumn].ToString();
                        dbFClass.GeometryType = ConvertStringToEsriGeometryType(dr[_featureClassGeometryTypeColumn].ToString());
                        dbFClass.SpatialIndexName = dr[spatialindex].ToString();
                        dbFClass.SpatialReference = ConvertSridToSpatialReference(Convert.ToInt32(dr[_featureClassSpatialReferenceColumn]));
                        dr.Close();
                     }
                     else
                     {
                        dr.Close();
                        dbFClass = null;
                     }
                  }   //using
                  if (dbFClass != null)
                  {
                     cmd.CommandText = "SELECT lutschema, lutname FROM " + QualifyTableName(DomainsTableSchema, DomainsTableName, true) +
                                       "WHERE " + DomainFeatureClassNameColumn + " = " + fClassNameParam;
                     using (var dr = cmd.ExecuteReader())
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
                     }   //using
                  }
               }   //using
            }   //if

            return dbFClass;
         }   //try
         catch { throw; }
      }

      /// <summary>
      /// Determines the type of the database.
      /// </summary>
      /// <returns>Database type.</returns>
      internal override DatabaseType DatabaseType()
      {
         return Seldanix.GISquirrel.DatabaseType.PostGis;
      }

      /// <summary>
      /// Acquires a data reader to read rows from the database based on table description or a spatial and/or attribute filter.
      /// </summary>
      /// <param name="dbFClass">The database feature class.</param>
      /// <param name="dbSelectFields">The database select fields.</param>
      /// <param name="envelope">Filter by means of an envelope.</param>
      /// <param name="oids">Filter by means of a collection of object identifiers.</param>
      /// <param name="whereClause">Filter by means of an attribute query.</param>
      /// <returns>Data reader object.</returns>
      internal override IDataReader ReadData(DbFeatureClass dbFClass, List<string> dbSelectFields, IEnvelope envelope, IFIDSet oids, string whereClause)
      {
         if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
         {
            //Date manipulation
            if (!string.IsNullOrEmpty(whereClause))
            {
               whereClause = DateQryReplaceRegexEqual.Replace(whereClause, DateQryReplaceStringEqual);
               whereClause = DateQryReplaceRegexOtherOps.Replace(whereClause, DateQryReplaceStringOtherOps);
            }

            var sql = new SqlSelectStatement();
            var altWhereClause = string.Empty;
            using (var cmd = _dbConnection.CreateCommand())
            {
               if (_dbTransaction != null)
               {
                  cmd.Transaction = _dbTransaction;
               }

               //Define a command timeout in seconds
               cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;

               try
               {
                  //First try the query with the bounding filter, falling back to the query without it if that fails
                  sql.AppendSelectString("SELECT ");
                  sql.AppendSelectString(string.Join(",", dbSelectFields.ToArray()));
                  sql.AppendSelectString(" FROM ");
                  sql.AppendSelectString(QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true));
                  if (!string.IsNullOrEmpty(whereClause))
                  {
                     //The where clause in reality will likely be formatted like "...(mytable).objectid..." or "...objectid..." so we have to do this regegex freaksh*t, we are looking for the field at the beginning or otherwise spaced on either side by the start of the end of the string, since the field might be in parentheses
                     sql.AppendWhereClause(
                        Regex.Replace(
                        whereClause,
                        string.Format(
                           @"(?<pref>(\A|\s)){0}(?<suf>(\Z|\s))",
                           dbFClass.IdColumn),
                        string.Format(
                           "${{pref}}{0}${{suf}}",
                           QuoteIdentifier(dbFClass.IdColumn)),
                        RegexOptions.IgnoreCase));
                  }

                  if (oids != null)
                  {
                     oids.Reset();
                     var iOid = 0;
                     var count = oids.Count();
                     if (count != 0)
                     {
                        string oidParam;
                        if (count == 1)
                        {
                           oids.Next(out iOid);
                           oidParam = ParameterName("oid");
                           sql.AppendWhereClause(
                              string.Format(
                                 @"{0} = {1}",
                                 QuoteIdentifier(dbFClass.IdColumn),
                                 oidParam));
                           cmd.Parameters.Add(new NpgsqlParameter(oidParam, iOid));
                        }
                        else
                        {
                           var oidArray = new int[count];
                           for (var i = 0; i < count; i++)
                           {
                              oids.Next(out iOid);
                              oidArray[i] = iOid;
                           }
                           oidParam = ParameterName("oid");
                           sql.AppendWhereClause(
                              string.Format(
                                 @"{0} = ANY({1})",
                                 QuoteIdentifier(dbFClass.IdColumn),
                                 oidParam));
                           cmd.Parameters.Add(new NpgsqlParameter(oidParam, oidArray));
                        }
                     }
                  }

                  altWhereClause = sql.ToString();
                  sql.AppendWhereClause(GetBoundingQuery(envelope, dbFClass, cmd));
                  cmd.CommandText = sql.ToString()
//if the license is an EVAL license, we'll limit the maximum number of records that can be returned
                  + (Licence.Instance.Seats == 0 ? string.Format(" LIMIT {0}", Licence.Instance.EvaluationLimitRecords) : string.Empty);
                  return cmd.ExecuteReader();
               }
               catch (Exception ex)
               {
                  //Only an error the bounding filter can give (a data, operator or PostGIS error) is retried without it; any other, such as a timeout, is passed on
                  var pgEx = ex as PostgresException;
                  if (pgEx == null || !(pgEx.SqlState.StartsWith("22") || pgEx.SqlState.StartsWith("42") || pgEx.SqlState.StartsWith("XX")))
                  {
                     throw;
                  }
                  //If the previous query failed, try the query without the bounding filter
                  try
                  {
                     cmd.CommandText = altWhereClause;
                     return cmd.ExecuteReader();
                  }
                  catch
                  {
                     throw;
                  }
               }
            }   //using
         }   //if

         return null;
      }

      /// <summary>
      /// Generates a select list of fields.
      /// </summary>
      /// <param name="fieldMap">The field map.</param>
      /// <param name="fields">The fields.</param>
      /// <param name="dbFClass">The database feature class.</param>
      /// <param name="idColumnOrdinal">The identifier column ordinal.</param>
      /// <param name="geomColumnOrdinal">The geom column ordinal.</param>
      /// <param name="esriShapeLengthField">Length of the esri shape field.</param>
      /// <param name="esriShapeAreaField">The esri shape area field.</param>
      /// <returns>List&lt;System.String&gt;.</returns>
      internal override List<string> BuildSelectList(Array fieldMap, IFields fields, DbFeatureClass dbFClass, int idColumnOrdinal, int geomColumnOrdinal, string esriShapeLengthField, string esriShapeAreaField)
      {
         //Supposing the user has left everything as-is or is "de-selected" the working ESRI copy of certain fields, generate the collection of fieldnames from which ADO.NET will draw its column headers
         var selectList = new List<string>();
         for (var field = 0; field < Convert.ToInt32(fieldMap.GetLongLength(0)); field++)
         {
            var esriField = fields.Field[field];
            if (fieldMap.Length == 2
                || !fieldMap.GetValue(field).Equals(-1))
            {
               if (field == idColumnOrdinal)
               {
                  selectList.Add(QuoteIdentifier(dbFClass.IdColumn));
               }
               else if (field == geomColumnOrdinal)
               {
                  selectList.Add(string.Format(
                     "ST_AsBinary({0}) AS {0}",
                     QuoteIdentifier(dbFClass.GeometryColumn)));
               }
               else
               {
                  selectList.Add(QuoteIdentifier(esriField.AliasName));
               }
            }   //if
         }   //for loop
         return selectList;
      }

      /// <summary>
      /// Deletes a table or rather our "featureclass" from the database.
      /// </summary>
      /// <param name="schemaName">Name of the schema.</param>
      /// <param name="tableName">Name of the table.</param>
      /// <param name="cleanMetadata">if set to <c>true</c> [clean metadata].</param>
      internal override void DeleteTable(string schemaName, string tableName, bool cleanMetadata)
      {
         if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
         {
            try
            {
               //Keep track of whether we created a transaction or not, we don't want to commit a transaction that wasn't created inhouse, or else the parent caller won't be able to finish, and this caller won't be able to return
               var bInHouseTransaction = false;
               if (_dbTransaction == null)
               {
                  _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);
                  bInHouseTransaction = true;
               }
               using (var cmd = _dbConnection.CreateCommand())
               {
                  cmd.Transaction = _dbTransaction;

                  //Define a command timeout in seconds
                  cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;

                  try
                  {
                     cmd.CommandText = "DROP TABLE " + QualifyTableName(schemaName, tableName, true);
                     cmd.ExecuteNonQuery();
                     if (cleanMetadata)
                     {
                        var schemaNameParam = ParameterName("schemaName");
                        var tableNameParam = ParameterName("tableName");
                        cmd.CommandText = string.Format(
                           @"DELETE FROM {0} WHERE {1} = {2} AND {3} = {4}",
                           QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true),
                           QuoteIdentifier(_featureClassDataSourceSchemaColumn),
                           schemaNameParam,
                           QuoteIdentifier(_featureClassDataSourceColumn),
                           tableNameParam);
                        cmd.Parameters.AddWithValue(schemaNameParam, UnquoteIdentifier(schemaName) ?? string.Empty);
                        cmd.Parameters.AddWithValue(tableNameParam, UnquoteIdentifier(tableName) ?? string.Empty);
                        cmd.ExecuteNonQuery();
                     }
                     if (bInHouseTransaction)
                     {
                        _dbTransaction.Commit();
                        _dbTransaction = null;
                     }
                  }
                  catch
                  {
                     if (bInHouseTransaction)
                     {
                        _dbTransaction.Rollback();
                        _dbTransaction = null;
                     }
                     throw;   //We're going to end in failure, so as not to put the table delete function in an unproductive loop, and besides, the writer calling us might want to act on the transaction state regarding what we just did to the transaction anyways
                  }
               }  //using cmd
            }  //try
            catch { throw; }
         }   //if
      }
   }
}

/*
 * Keeps PostgreSQL/PostGIS bookkeeping for feature classes in step with the data. It moves a key
 * sequence past the stored keys and creates the table that lists feature classes. It also finds
 * the geometry type and spatial reference id of a table, of a query result, or of the concrete
 * tables behind a view. Table lookups first read PostGIS type modifiers and check constraints from
 * the system catalogs. When these give no answer, they fall back to scanning the data through
 * RowSetGeometryType or RowSetSrid, which may decode a hex WKB value from the first row through
 * FindGeometryColumn. The methods share _dbConnection and _dbTransaction: write methods join a
 * transaction already stored there or open and end their own, and read methods open the connection
 * when needed and close it in a finally block according to the state found at entry.
 */
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Npgsql;
using NetTopologySuite.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Seldanix.GISquirrel
{
    #region classes
    internal partial class DbPgsql : DbBaseClass
    {
        #region internal override methods
        /// <summary>
        /// Only the value false does any work, and only on an open connection; true, or a null or
        /// closed connection, returns at once. It moves the serial sequence behind IdColumn up to
        /// the larger of the highest key and the row count, so the next generated key lies past the
        /// stored ones. It then commits if it owns the transaction and calls VacuumTable.
        /// </summary>
        internal override void AutoIncrementPk(DbFeatureClass dbFClass, bool value)
        {
            if (!value && _dbConnection != null &&
                (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
            {
                try
                {
                    bool bTransLocal = false;
                    // A transaction already kept in _dbTransaction is joined and left open. Only
                    // when none exists is a Serializable one begun here, and bTransLocal records
                    // that this method owns it and must commit or roll it back.
                    if (_dbTransaction == null)
                    {
                        _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);
                        bTransLocal = true;
                    }
                    // One command serves every statement below, each bound to the active
                    // transaction, so the key read and the setval run inside the same transaction.
                    using (NpgsqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        cmd.Transaction = _dbTransaction;
                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        try
                        {
                            // pg_get_serial_sequence parses its first argument like a possibly
                            // quoted, schema-qualified identifier, so the table name is passed in
                            // quoted form, while the column argument is a plain name. It yields
                            // NULL when the column owns no sequence.
                            cmd.CommandText = string.Format("SELECT pg_get_serial_sequence({0},{1})", ParameterName("qualTable"), ParameterName("idColumn"));
                            cmd.Parameters.Add(
                                new NpgsqlParameter(
                                    ParameterName("qualTable"),
                                    QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)
                                    )
                                );
                            cmd.Parameters.Add(
                                new NpgsqlParameter(
                                    ParameterName("idColumn"),
                                    dbFClass.IdColumn
                                    )
                                );
                            // Stays null when no row or a NULL comes back; then no sequence is
                            // touched and the method goes straight to the commit and vacuum.
                            string seq = null;
                            // The reader is disposed before the command text changes, as Npgsql
                            // allows only one open reader per connection.
                            using (NpgsqlDataReader r = cmd.ExecuteReader())
                                if (r.Read() && !r.IsDBNull(0))
                                    seq = r.GetString(0);

                            if (!string.IsNullOrEmpty(seq))
                            {
                                // The command is reused, so the two parameters of the first query
                                // are dropped; the next statement embeds the quoted column and
                                // table names directly in its text.
                                cmd.Parameters.Clear();
                                cmd.CommandText = string.Format(
                                    "SELECT max({0}) AS maxKey,count(*) AS rowCount FROM {1}",
                                    QuoteIdentifier(dbFClass.IdColumn),
                                    QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)
                                    );
                                // Worked example: max key 40 and 55 rows give 55; max key 90 and
                                // 12 rows give 90. An empty table returns a NULL max and a count
                                // of 0, leaving 0, so setval is skipped.
                                long sequenceValue = 0;
                                using (NpgsqlDataReader r = cmd.ExecuteReader())
                                {
                                    if (r.Read())
                                    {
                                        if (!r.IsDBNull(0))
                                            sequenceValue = Convert.ToInt64(r[0]);
                                        var rows = Convert.ToInt64(r[1]);
                                        if (rows > sequenceValue)
                                            sequenceValue = rows;
                                    }
                                }
                                if (sequenceValue > 0)
                                {
                                    // Passing true as is_called makes the next nextval return
                                    // sequenceValue + 1, not sequenceValue itself.
                                    cmd.CommandText = string.Format("SELECT setval({0}::regclass,{1},true)", ParameterName("sequence"), sequenceValue);
                                    // The name returned by pg_get_serial_sequence is already in
                                    // the qualified, quoted form that the ::regclass cast accepts,
                                    // so it is bound as a parameter, while the key value is
                                    // written into the text as a long literal.
                                    cmd.Parameters.Add(new NpgsqlParameter(ParameterName("sequence"), seq));
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            // Commit comes before VacuumTable. With a caller's transaction nothing
                            // is committed here, and VacuumTable is still called.
                            if (bTransLocal)
                            {
                                _dbTransaction.Commit();
                                _dbTransaction = null;
                            }
                            VacuumTable(dbFClass);
                        }
                        catch
                        {
                            // Only a transaction opened here and not yet committed is rolled
                            // back. A caller's transaction is left for the caller to end.
                            if (bTransLocal && _dbTransaction != null)
                            {
                                _dbTransaction.Rollback();
                                _dbTransaction = null;
                            }
                            // The error is rethrown after any local rollback, so the caller sees
                            // the original failure.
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
        /// <summary>
        /// Asks ObjectExistsTransaction, with ObjectTypes.Both, whether an object named
        /// FeatureClassTableName exists in FeatureClassTableSchema.
        /// </summary>
        internal override bool HasMetadataTable()
        {
            return ObjectExistsTransaction(ObjectTypes.Both, FeatureClassTableSchema, FeatureClassTableName);
        }
        /// <summary>
        /// Creates the feature-class metadata table and grants SELECT, INSERT, UPDATE and DELETE on
        /// it to public. It joins a transaction kept in _dbTransaction or runs in its own
        /// Serializable one. On a null or closed connection nothing happens. There is no existence
        /// check here: if the table already exists, CREATE TABLE fails and the error is rethrown.
        /// </summary>
        internal override void CreateMetadataTable()
        {
            if (_dbConnection != null && (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
            {
                try
                {
                    bool bTransLocal = false;
                    if (_dbTransaction == null)
                    {
                        _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);
                        bTransLocal = true;
                    }
                    using (NpgsqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        cmd.Transaction = _dbTransaction;
                        cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                        try
                        {
                            // The part of TextFieldType matched by
                            // _textFieldTypeReplaceLengthRegex is removed and the rest is quoted
                            // as a type name, so each column below can append its own length in
                            // parentheses.
                            var textType = QuoteIdentifier(_textFieldTypeReplaceLengthRegex.Replace(TextFieldType, string.Empty));
                            // The feature-class name is the primary key at 128 characters. The
                            // data source type takes 10 characters and the geometry type 50. The
                            // editing group and metadata columns allow NULL, every other column is
                            // NOT NULL, and the spatial reference is an int4.
                            cmd.CommandText =
                                "CREATE TABLE " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true) + " (" +
                                string.Format(@"{0} {1}({2}) NOT NULL PRIMARY KEY,", QuoteIdentifier(_featureClassNameColumn), textType, 128) +
                                string.Format(@"{0} {1}({2}) NULL,", QuoteIdentifier(_featureClassEditingGroupColumn), textType, 128) +
                                string.Format(@"{0} {1}({2}) NOT NULL,", QuoteIdentifier(_featureClassDataSourceSchemaColumn), textType, 128) +
                                string.Format(@"{0} {1}({2}) NOT NULL,", QuoteIdentifier(_featureClassDataSourceColumn), textType, 128) +
                                string.Format(@"{0} {1}({2}) NOT NULL,", QuoteIdentifier(_featureClassDataSourceTypeColumn), textType, 10) +
                                string.Format(@"{0} {1}({2}) NOT NULL,", QuoteIdentifier(_featureClassIdColumnColumn), textType, 128) +
                                string.Format(@"{0} {1}({2}) NOT NULL,", QuoteIdentifier(_featureClassGeometryColumnColumn), textType, 128) +
                                string.Format(@"{0} {1}({2}) NOT NULL,", QuoteIdentifier(_featureClassGeometryTypeColumn), textType, 50) +
                                QuoteIdentifier(_featureClassMetadataColumn) + " " + QuoteIdentifier(XMLDataType) + " NULL," +
                                QuoteIdentifier(_featureClassSpatialReferenceColumn) + " " + QuoteIdentifier("int4") + " NOT NULL)";
                            cmd.ExecuteNonQuery();
                            // Runs on the same command and transaction. With a local transaction,
                            // a failing GRANT therefore also undoes the CREATE TABLE, since
                            // PostgreSQL rolls table creation back with the transaction.
                            cmd.CommandText =
                                "GRANT SELECT,INSERT,UPDATE,DELETE ON " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true) + " TO " + QuoteIdentifier("public");
                            cmd.ExecuteNonQuery();
                            if (bTransLocal)
                            {
                                _dbTransaction.Commit();
                                _dbTransaction = null;
                            }
                        }
                        catch
                        {
                            if (bTransLocal)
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
        /// <summary>
        /// Has no body for this database; the silent flag is not used.
        /// </summary>
        internal override void CreateMetadataTableOgc(bool silent = true)
        {
            // n/a
        }
        /// <summary>
        /// Returns the geometry type of a table's geometry column. When geometryColumn is empty it
        /// infers the column, and it writes the unquoted or inferred name back through the ref.
        /// Catalog data is tried first; if it gives no row, fromConstraintOnly chooses between
        /// esriGeometryAny and a full scan through RowSetGeometryType. Every exception, including
        /// one raised by that scan, becomes esriGeometryNull.
        /// </summary>
        internal override esriGeometryType TableGeometryType(
            string tableName,
            ref string geometryColumn,
            string tableSchema = null,
            bool fromConstraintOnly = false)
        {
            // State is captured before opening, so the finally block closes the connection unless
            // it was already Open at entry. A connection the caller keeps open therefore stays
            // open.
            var state = _dbConnection.State;
            try
            {
                using (NpgsqlCommand cmd = _dbConnection.CreateCommand())
                {
                    // open connection if necessary
                    if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                        _dbConnection.Open();
                    // normalize
                    tableName = UnquoteIdentifier(tableName);
                    // A missing schema falls back to UserDefaultSchema. Names are unquoted because
                    // the catalog columns hold raw names, which are compared as bound parameters.
                    if (string.IsNullOrEmpty(tableSchema))
                        tableSchema = UserDefaultSchema;
                    else
                        tableSchema = UnquoteIdentifier(tableSchema);
                    var paramSchema = ParameterName("tableSchema");
                    var paramTable = ParameterName("tableName");
                    var paramColumn = ParameterName("columnName");
                    // infer geometry column if necessary
                    if (string.IsNullOrEmpty(geometryColumn))
                    {
                        // Picks a non-dropped column whose type name matches the pattern
                        // case-insensitively. The pattern is unanchored and (ST_)* may match zero
                        // times, so any type name containing geometry qualifies. LIMIT 1 without
                        // ORDER BY leaves the pick among several such columns to the server.
                        cmd.CommandText =
                            @"SELECT a.attname " +
                            @"FROM pg_attribute a " +
                            @"JOIN pg_class c ON a.attrelid = c.oid " +
                            @"JOIN pg_namespace n ON c.relnamespace = n.oid " +
                            @"JOIN pg_type t ON a.atttypid = t.oid " +
                            @"WHERE t.typname ~* '(ST_)*geometry' " +
                            @"AND NOT a.attisdropped " +
                            @"AND n.nspname = " + paramSchema + " " +
                            @"AND c.relname = " + paramTable + " " +
                            @"LIMIT 1";
                        cmd.Parameters.AddWithValue(paramSchema, tableSchema);
                        cmd.Parameters.AddWithValue(paramTable, tableName);
                        object o = cmd.ExecuteScalar();
                        // Cleared because the next statement binds the same parameter names again.
                        cmd.Parameters.Clear();
                        // ExecuteScalar gives null when no row matches; the method then returns
                        // esriGeometryNull and geometryColumn stays empty.
                        if (o != null)
                            geometryColumn = o.ToString();
                        else
                            return esriGeometryType.esriGeometryNull;
                    }
                    else
                        geometryColumn = UnquoteIdentifier(geometryColumn);
                    // create command
                    cmd.CommandText = _postGisVersionMajor >= 2
                        // 2.x+
                        ? @"WITH cte1 AS (" +
                          @"SELECT upper(postgis_typmod_type(a.atttypmod)) AS geometryType " +
                          @"FROM pg_attribute a " +
                          @"JOIN pg_class c ON a.attrelid = c.oid " +
                          @"JOIN pg_namespace nsp ON c.relnamespace = nsp.oid " +
                          @"WHERE nsp.nspname = " + paramSchema + " " +
                          @"AND c.relname = " + paramTable + " " +
                          @"AND a.attname = " + paramColumn + " " +
                          @"ORDER BY a.attnum " +
                          @"LIMIT 1" +
                          @"),cte2 AS (" +
                          @"SELECT CASE WHEN geometryType ~* 'MultiPoint' THEN 'MULTIPOINT' WHEN geometryType ~* 'Point' THEN 'POINT' " +
                          @"WHEN geometryType ~* 'Linestring' THEN 'POLYLINE' WHEN geometryType ~* 'Polygon' THEN 'POLYGON' END AS geometryType " +
                          @"FROM cte1 WHERE geometryType != 'GEOMETRY'" +
                          @"),cte3 AS (" +
                          @"SELECT CASE WHEN cons.consrc ~* 'MultiPoint' THEN 'MULTIPOINT' WHEN cons.consrc ~* 'Point' THEN 'POINT' " +
                          @"WHEN cons.consrc ~* 'Linestring' THEN 'POLYLINE' WHEN cons.consrc ~* 'Polygon' THEN 'POLYGON' END AS geometryType " +
                          @"FROM pg_constraint cons " +
                          @"JOIN pg_class c ON cons.conrelid = c.oid " +
                          @"JOIN pg_namespace nsp ON c.relnamespace = nsp.oid " +
                          @"JOIN pg_attribute a ON c.oid = a.attrelid AND cons.conkey[1] = a.attnum " +
                          @"WHERE cons.contype = 'c' AND cons.consrc ~* 'geometrytype' " +
                          @"AND nsp.nspname = " + paramSchema + " " +
                          @"AND c.relname = " + paramTable + " " +
                          @"AND a.attname = " + paramColumn + " " +
                          @"ORDER BY a.attnum " +
                          @"LIMIT 1 " +
                          @") " +
                          @"SELECT cte2.geometryType FROM cte2 " +
                          @"UNION " +
                          @"SELECT cte3.geometryType FROM cte3"
                        // 1.x
                        : @"SELECT CASE WHEN cons.consrc ~* 'MultiPoint' THEN 'MULTIPOINT' WHEN cons.consrc ~* 'Point' THEN 'POINT' " +
                          @"WHEN cons.consrc ~* 'Linestring' THEN 'POLYLINE' WHEN cons.consrc ~* 'Polygon' THEN 'POLYGON' END AS geometryType " +
                          @"FROM pg_constraint cons " +
                          @"JOIN pg_class c ON cons.conrelid = c.oid " +
                          @"JOIN pg_namespace nsp ON c.relnamespace = nsp.oid " +
                          @"JOIN pg_attribute a ON c.oid = a.attrelid AND cons.conkey[1] = a.attnum " +
                          @"WHERE cons.contype = 'c' AND cons.consrc ~* 'geometrytype' " +
                          @"AND nsp.nspname = " + paramSchema + " " +
                          @"AND c.relname = " + paramTable + " " +
                          @"AND a.attname = " + paramColumn;
                    // For PostGIS 2 or later, the type comes from the column's type modifier, with
                    // the value GEOMETRY dropped, unioned with a type taken from a geometrytype
                    // check constraint; 1.x reads only the constraint. The CASE tests MultiPoint
                    // before Point, because 'Point' also matches MULTIPOINT. It maps any name
                    // containing Linestring to POLYLINE and any containing Polygon to POLYGON.
                    // Example: a MultiLineString modifier and a matching constraint both give
                    // POLYLINE, and UNION merges them into one row.
                    cmd.Parameters.AddWithValue(paramSchema, tableSchema);
                    cmd.Parameters.AddWithValue(paramTable, tableName);
                    cmd.Parameters.AddWithValue(paramColumn, geometryColumn);
                    // read data
                    NpgsqlDataReader r = cmd.ExecuteReader();
                    // The loop keeps only the first row. rowCount becomes 1 after it; a second row
                    // raises it to 2 and stops the loop, so when the two sources disagree, the row
                    // returned first decides the result.
                    int rowCount = 0;
                    string geomType = null;
                    while (r.Read())
                    {
                        if (rowCount++ != 0)
                            break;
                        geomType = r.GetString(0);
                    }
                    // close reader
                    if (r != null && !r.IsClosed)
                        r.Close();
                    // did we get what we wanted?
                    if (rowCount == 0 || geomType == "Mixed")
                    {
                        // geometry type constraint not found, so can't trust metadata (if there is any)
                        if (fromConstraintOnly)
                            return esriGeometryType.esriGeometryAny;
                        else
                            // attempt to scan table for geometry
                            // ReSharper disable once RedundantStringFormatCall
                            return RowSetGeometryType(string.Format(
                                @"SELECT {0} FROM {1}",
                                QuoteIdentifier(geometryColumn),
                                QualifyTableName(tableSchema, tableName, true)),
                                ref geometryColumn);
                    }
                    else
                        // return what we got
                        return GeometryTypeConverter.geometryTypeStringToEsriGeometryType(geomType);
                }
            }
            catch
            {
                // something went wrong
                return esriGeometryType.esriGeometryNull;
            }
            finally
            {
                // close connection if necessary
                if (state != ConnectionState.Open)
                    _dbConnection.Close();
            }
        }
        /// <summary>
        /// Returns the geometry type of an arbitrary query. The query is wrapped as a CTE, so it
        /// must be a single statement that can stand inside WITH cte AS (...). Unlike
        /// TableGeometryType, this method lets exceptions reach the caller. When TableGeometryType
        /// calls it, the connection is already open, so only that outer call closes it.
        /// </summary>
        internal override esriGeometryType RowSetGeometryType(string sql, ref string geometryColumn)
        {
            // Only a connection found Closed at entry is closed again in the finally block.
            var state = _dbConnection.State;
            try
            {
                // open connection if necessary
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    _dbConnection.Open();
                // create command
                using (NpgsqlCommand cmd = _dbConnection.CreateCommand())
                {
                    // With no column name, only the first row is fetched. FindGeometryColumn then
                    // names the column, which is written back through geometryColumn (null if
                    // nothing decodes), and supplies its type.
                    if (string.IsNullOrEmpty(geometryColumn))
                    {
                        // geometry column not known
                        cmd.CommandText = @"WITH cte AS (" + sql + @") SELECT * FROM cte LIMIT 1";
                        esriGeometryType geomType;
                        int? srid;
                        geometryColumn = FindGeometryColumn(cmd, out geomType, out srid);
                        return geomType;
                    }
                    else
                    {
                        // geometry column is known
                        geometryColumn = UnquoteIdentifier(geometryColumn);
                        // create command
                        cmd.CommandText = @"WITH cte AS (" + sql + @")," +
                                          @"cte1 AS (SELECT DISTINCT ST_GeometryType(" +
                                          QuoteIdentifier(geometryColumn) + @") AS geometryType FROM cte " +
                                          string.Format(@"WHERE {0} IS NOT NULL", QuoteIdentifier(geometryColumn)) + @") " +
                                          @"SELECT DISTINCT CASE WHEN geometryType LIKE '%LineString' THEN 'Polyline' WHEN geometryType LIKE '%Polygon' " +
                                          @"THEN 'Polygon' ELSE geometryType END AS geometryType FROM cte1";
                        // read data
                        int rowCount = 0;
                        string geomType = null;
                        // ST_GeometryType gives names such as ST_LineString. The outer CASE folds
                        // names ending in LineString into Polyline and names ending in Polygon
                        // into Polygon, and DISTINCT is applied again. Example: ST_LineString and
                        // ST_MultiLineString rows collapse to one Polyline row, giving the
                        // converted type, while ST_Point and ST_MultiPoint stay two rows and give
                        // esriGeometryAny. NULL geometries are excluded, so an all-NULL result
                        // gives no row and esriGeometryNull.
                        using (NpgsqlDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                if (rowCount++ != 0)
                                    break;
                                geomType = r.GetString(0);
                            }
                        switch (rowCount)
                        {
                            case 0:
                                // no rows
                                return esriGeometryType.esriGeometryNull;
                            case 1:
                                // one row
                                return GeometryTypeConverter.geometryTypeStringToEsriGeometryType(geomType);
                            default:
                                // more than one row - mixed geometry
                                return esriGeometryType.esriGeometryAny;
                        }
                    }
                }
            }
            finally
            {
                // close connection if necessary
                if (state == ConnectionState.Closed)
                    _dbConnection.Close();
            }
        }
        /// <summary>
        /// Follows the same steps as TableGeometryType but returns the spatial reference id. The
        /// type-modifier srid and an srid found in a check constraint are tried first. Unless
        /// fromConstraintOnly is set, a missing or non-positive first value leads to RowSetSrid
        /// over the whole column. Any exception yields null.
        /// </summary>
        internal override int? TableSrid(
            string tableName,
            ref string geometryColumn,
            string tableSchema = null,
            bool fromConstraintOnly = false)
        {
            var state = _dbConnection.State;
            try
            {
                using (NpgsqlCommand cmd = _dbConnection.CreateCommand())
                {
                    // open connection if necessary
                    if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                        _dbConnection.Open();
                    // normalize
                    tableName = UnquoteIdentifier(tableName);
                    if (string.IsNullOrEmpty(tableSchema))
                        tableSchema = UserDefaultSchema;
                    else
                        tableSchema = UnquoteIdentifier(tableSchema);
                    var paramSchema = ParameterName("tableSchema");
                    var paramTable = ParameterName("tableName");
                    var paramColumn = ParameterName("columnName");
                    // infer geometry column if necessary
                    if (string.IsNullOrEmpty(geometryColumn))
                    {
                        cmd.CommandText =
                            @"SELECT a.attname " +
                            @"FROM pg_attribute a " +
                            @"JOIN pg_class c ON a.attrelid = c.oid " +
                            @"JOIN pg_namespace n ON c.relnamespace = n.oid " +
                            @"JOIN pg_type t ON a.atttypid = t.oid " +
                            @"WHERE t.typname ~* '(ST_)*geometry' " +
                            @"AND NOT a.attisdropped " +
                            @"AND n.nspname = " + paramSchema + " " +
                            @"AND c.relname = " + paramTable + " " +
                            @"LIMIT 1";
                        cmd.Parameters.AddWithValue(paramSchema, tableSchema);
                        cmd.Parameters.AddWithValue(paramTable, tableName);
                        object o = cmd.ExecuteScalar();
                        cmd.Parameters.Clear();
                        // Without a geometry column the result is null and geometryColumn stays
                        // empty.
                        if (o != null)
                            geometryColumn = o.ToString();
                        else
                            return null;
                    }
                    else
                        geometryColumn = UnquoteIdentifier(geometryColumn);
                    // create command
                    cmd.CommandText = _postGisVersionMajor >= 2
                        // 2.x+
                        ? @"WITH cte1 AS (" +
                          @"SELECT postgis_typmod_srid(a.atttypmod) AS srid " +
                          @"FROM pg_attribute a " +
                          @"JOIN pg_class c ON a.attrelid = c.oid " +
                          @"JOIN pg_namespace nsp ON c.relnamespace = nsp.oid " +
                          @"WHERE nsp.nspname = " + paramSchema + " " +
                          @"AND c.relname = " + paramTable + " " +
                          @"AND a.attname = " + paramColumn + " " +
                          @"ORDER BY a.attnum " +
                          @"LIMIT 1 " +
                          @"),cte2 AS (" +
                          @"SELECT substring(cons.consrc from '\d+')::integer AS srid " +
                          @"FROM pg_constraint cons " +
                          @"JOIN pg_class c ON cons.conrelid = c.oid " +
                          @"JOIN pg_namespace nsp ON c.relnamespace = nsp.oid " +
                          @"JOIN pg_attribute a ON c.oid = a.attrelid AND cons.conkey[1] = a.attnum " +
                          @"WHERE cons.contype = 'c' AND cons.consrc ~* 'srid' " +
                          @"AND nsp.nspname = " + paramSchema + " " +
                          @"AND c.relname = " + paramTable + " " +
                          @"AND a.attname = " + paramColumn + " " +
                          @"ORDER BY a.attnum " +
                          @"LIMIT 1) " +
                          @"SELECT cte1.srid FROM cte1 " +
                          @"UNION " +
                          @"SELECT cte2.srid FROM cte2"
                        // 1.x
                        : @"SELECT substring(cons.consrc from '\d+')::integer AS srid " +
                          @"FROM pg_constraint cons " +
                          @"JOIN pg_class c ON cons.conrelid = c.oid " +
                          @"JOIN pg_namespace nsp ON c.relnamespace = nsp.oid " +
                          @"JOIN pg_attribute a ON c.oid = a.attrelid AND cons.conkey[1] = a.attnum " +
                          @"WHERE cons.contype = 'c' AND cons.consrc ~* 'srid' " +
                          @"AND nsp.nspname = " + paramSchema + " " +
                          @"AND c.relname = " + paramTable + " " +
                          @"AND a.attname = " + paramColumn + " " +
                          @"ORDER BY a.attnum " +
                          @"LIMIT 1";
                    // For PostGIS 2 or later, the modifier srid is unioned with the first run of
                    // digits in an srid check constraint; 1.x reads only the constraint. Example:
                    // a constraint text containing st_srid(geom) = 4326 yields 4326.
                    cmd.Parameters.AddWithValue(paramSchema, tableSchema);
                    cmd.Parameters.AddWithValue(paramTable, tableName);
                    cmd.Parameters.AddWithValue(paramColumn, geometryColumn);
                    // read data
                    NpgsqlDataReader r = cmd.ExecuteReader();
                    // Only the first row read is kept. It is accepted only when it is positive; 0,
                    // a negative value or no row at all goes to the fallback branch.
                    int rowCount = 0;
                    int? srid = null;
                    while (r.Read())
                    {
                        if (rowCount++ != 0)
                            break;
                        srid = r.GetInt32(0);
                    }
                    // close reader
                    if (r != null && !r.IsClosed)
                        r.Close();
                    // did we get what we wanted?
                    if (rowCount == 0 || srid == null || srid.Value <= 0)
                    {
                        // geometry type constraint not found, so can't trust metadata (if there is any)
                        return fromConstraintOnly
                            ? null
                            // attempt to scan for srid
                            // ReSharper disable once RedundantStringFormatCall
                            : RowSetSrid(string.Format(
                                @"SELECT {0} FROM {1}",
                                QuoteIdentifier(geometryColumn),
                                QualifyTableName(tableSchema, tableName, true)),
                                ref geometryColumn);
                    }
                    else
                        // return what we got
                        return srid;
                }
            }
            catch
            {
                // something went wrong
                return null;
            }
            finally
            {
                // close connection if necessary
                if (state != ConnectionState.Open)
                    _dbConnection.Close();
            }
        }

        /// <summary>
        /// Returns the single spatial reference id of an arbitrary query, or null when there is
        /// none or more than one. As in RowSetGeometryType, sql is wrapped in a CTE and exceptions
        /// reach the caller.
        /// </summary>
        internal override int? RowSetSrid(string sql, ref string geometryColumn)
        {
            var state = _dbConnection.State;
            try
            {
                // open connection if necessary
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    _dbConnection.Open();
                // create command
                using (var cmd = _dbConnection.CreateCommand())
                {
                    // When the column is unknown, the first row of the query is read, as for
                    // the geometry type, and FindGeometryColumn takes the srid from it.
                    cmd.CommandText = @"WITH cte AS (" + sql + @") SELECT * FROM cte LIMIT 1";
                    // Only the srid is returned here. The column name FindGeometryColumn finds is
                    // discarded, so geometryColumn stays empty for the caller.
                    if (string.IsNullOrEmpty(geometryColumn))
                    {
                        // geometry column not known
                        esriGeometryType geomType;
                        int? srid;
                        FindGeometryColumn(cmd, out geomType, out srid);
                        return srid;
                    }
                    else
                    {
                        // geometry column known
                        geometryColumn = UnquoteIdentifier(geometryColumn);
                        // create command
                        cmd.CommandText =
                            @"WITH cte AS (" + sql + @") " +
                            "SELECT DISTINCT ST_Srid(" + QuoteIdentifier(geometryColumn) + @") FROM cte " +
                            "WHERE " + QuoteIdentifier(geometryColumn) + @" IS NOT NULL";
                        // read data
                        int rowCount = 0;
                        // The start value -1 is never returned: a result leaves through case 1
                        // only after a row has set it.
                        int srid = -1;
                        // Example: rows that all carry srid 4326 give 4326. Rows with 4326 and
                        // 3857 give two distinct rows and null. All-NULL geometries give no row
                        // and null.
                        using (NpgsqlDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                if (rowCount++ != 0)
                                    break;
                                srid = r.GetInt32(0);
                            }
                        switch (rowCount)
                        {
                            case 0:
                                // no rows
                                return null;
                            case 1:
                                // one srid
                                return srid;
                            default:
                                // more than one srid - mixed srids
                                return null;
                        }
                    }
                }
            }
            finally
            {
                // close connection if necessary
                if (state == ConnectionState.Closed)
                    _dbConnection.Close();
            }
        }
        #endregion internal override methods
        #region private functions
        /// <summary>
        /// Find the first string column of a single-row result that holds a WKB geometry.
        /// </summary>
        /// <param name="cmd">Command returning the row set.</param>
        /// <param name="geomType">Geometry type of the found geometry.</param>
        /// <param name="srid">Spatial reference id of the found geometry.</param>
        /// <returns>Name of the geometry column, or null if none was found.</returns>
        private string FindGeometryColumn(NpgsqlCommand cmd, out esriGeometryType geomType, out int? srid)
        {
            // The adapter runs the command and buffers the whole result in a DataTable. Any count
            // other than exactly one row ends with no column found.
            using (var da = new NpgsqlDataAdapter(cmd))
            {
                var rs = new DataTable();
                da.Fill(rs);
                if (rs.Rows.Count == 1)
                {
                    // 1 row returned
                    var row = rs.Rows[0];
                    // Only strings made of the uppercase letters A to F and digits qualify.
                    // Lowercase hex, empty strings and NULLs are skipped, so ordinary text columns
                    // are passed over before any decoding is tried.
                    var re = new Regex(@"^[A-F\d]+$", RegexOptions.Compiled);
                    // Columns are tried in result order and the first that decodes wins, so a row
                    // with two geometry columns reports the earlier one.
                    foreach (var col in rs.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(string)))
                    {
                        // check every string field in WKB format for supported geometry
                        var wkb = row.Field<string>(col);
                        if (wkb != null && re.IsMatch(wkb))
                        {
                            // GetWkbBytes turns the hex text into bytes; a null result skips the
                            // column.
                            var bytes = GetWkbBytes(wkb);
                            if (bytes != null)
                            {
                                // A parse failure is swallowed and the loop moves on to the next
                                // string column, since a hex-looking value need not be a geometry.
                                try
                                {
                                    var geom = _wkbReader.Read(bytes);
                                    if (geom != null)
                                    {
                                        srid = geom.SRID;
                                        // Single and multi forms share one target: lines and
                                        // curves map to esriGeometryPolyline, and polygons and
                                        // curve polygons to esriGeometryPolygon, while point and
                                        // multipoint stay apart. Any other type, such as a
                                        // geometry collection, gives esriGeometryNull, but the
                                        // column is still returned.
                                        switch (geom.OgcGeometryType)
                                        {
                                            case NetTopologySuite.Geometries.OgcGeometryType.Point:
                                                geomType = esriGeometryType.esriGeometryPoint;
                                                break;
                                            case NetTopologySuite.Geometries.OgcGeometryType.MultiPoint:
                                                geomType = esriGeometryType.esriGeometryMultipoint;
                                                break;
                                            case NetTopologySuite.Geometries.OgcGeometryType.LineString:
                                            case NetTopologySuite.Geometries.OgcGeometryType.MultiLineString:
                                            case NetTopologySuite.Geometries.OgcGeometryType.CircularString:
                                            case NetTopologySuite.Geometries.OgcGeometryType.CompoundCurve:
                                            case NetTopologySuite.Geometries.OgcGeometryType.MultiCurve:
                                            case NetTopologySuite.Geometries.OgcGeometryType.Curve:
                                                geomType = esriGeometryType.esriGeometryPolyline;
                                                break;
                                            case NetTopologySuite.Geometries.OgcGeometryType.Polygon:
                                            case NetTopologySuite.Geometries.OgcGeometryType.MultiPolygon:
                                            case NetTopologySuite.Geometries.OgcGeometryType.CurvePolygon:
                                                geomType = esriGeometryType.esriGeometryPolygon;
                                                break;
                                            default:
                                                geomType = esriGeometryType.esriGeometryNull;
                                                break;
                                        }
                                        return col.ColumnName;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            // Reached when no column qualifies; both out values are set on this path too.
            geomType = esriGeometryType.esriGeometryNull;
            srid = null;
            return null;
        }
        /// <summary>
        /// Double single quotes so a value can be placed inside a SQL string literal.
        /// </summary>
        /// <param name="value">Value to escape.</param>
        /// <returns>Escaped value, or null.</returns>
        private static string EscapeSqlLiteral(string value)
        {
            // Example: a'b becomes a''b, which reads back as a'b inside a quoted literal.
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion private functions
        #region protected override methods
        /// <summary>
        /// Forwards to the ref overload. Because cmd is passed by value, a command created there
        /// does not reach this caller.
        /// </summary>
        protected override List<TableInfo> GetViewSpatialTables(DbFeatureClass dbFClass, IDbCommand cmd)
        {
            return GetViewSpatialTables(dbFClass, ref cmd);
        }
        /// <summary>
        /// A null cmd is replaced by a new command on _dbConnection and handed back through the
        /// ref. A null _dbConnection returns an empty list at once. Errors are swallowed, so the
        /// list may be partial or empty.
        /// </summary>
        protected override List<TableInfo> GetViewSpatialTables(DbFeatureClass dbFClass, ref IDbCommand cmd)
        {
            var spatialTables = new List<TableInfo>();
            if (_dbConnection == null) return spatialTables;
            if (cmd == null) cmd = _dbConnection.CreateCommand();
            // The state is read before opening, so finally closes _dbConnection only if the
            // connection was not Open at entry.
            var state = cmd.Connection.State;
            try
            {
                // open connection if necessary
                if ((state & ConnectionState.Open) != ConnectionState.Open)
                    cmd.Connection.Open();
                // If opening does not leave the connection Open, nothing is queried and the empty
                // list is returned.
                if (cmd.Connection.State == ConnectionState.Open)
                {
                    // The text is a format template: {0} and {1} sit inside string literals and
                    // are filled with the escaped view schema and name. The unformatted template
                    // is also passed on, so the builder can fill it for each nested view. Column
                    // 0, is_view, is true for plain and materialized views (relkind v or m).
                    string sql = "WITH " + InformationSchemaViewColumnUsageCte +
                                 @" SELECT c.relkind IN ('v','m') AS is_view,vcu.table_catalog,vcu.table_schema,vcu.table_name,vcu.column_name" +
                                 @" FROM vcu JOIN pg_namespace n ON vcu.table_schema = n.nspname JOIN pg_class c ON n.oid = c.relnamespace AND vcu.table_name = c.relname" +
                                 @" JOIN pg_attribute a ON c.oid = a.attrelid AND vcu.column_name = a.attname JOIN pg_type t ON a.atttypid = t.oid" +
                                 @" WHERE t.typname = '" + GeometryFieldType + "' " +
                                 @"AND vcu.view_schema = '{0}' " +
                                 @"AND vcu.view_name = '{1}'";
                    cmd.CommandText = string.Format(sql, EscapeSqlLiteral(dbFClass.DataSourceSchema), EscapeSqlLiteral(dbFClass.DataSource));
                    // Cleared because the statement carries its values in its text.
                    cmd.Parameters.Clear();
                    // Each builder call runs the current CommandText, stores the concrete tables
                    // and replaces the text with a union of queries for the views found, or with
                    // an empty string. The loop ends when a round finds no more views. Example: a
                    // view over one table and one inner view takes two builder calls, the second
                    // resolving the inner view.
                    while (!string.IsNullOrEmpty(cmd.CommandText))
                    {
                        GetViewSpatialTablesBuildMetadataStatement(sql, cmd, spatialTables);
                        if (!string.IsNullOrEmpty(cmd.CommandText))
                        {
                            GetViewSpatialTablesBuildMetadataStatement(sql, cmd, spatialTables);
                        }
                    }
                }
            }
            catch
            {
                // don't care
            }
            finally
            {
                // close connection if necessary
                if (state != ConnectionState.Open && _dbConnection != null &&
                    (_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    // Errors while closing are ignored, so the collected tables are still
                    // returned.
                    try { _dbConnection.Close(); }
                    catch { }
                }
            }
            return spatialTables;
        }
        /// <summary>
        /// Collect spatial tables from the current query and build the query for the views it references.
        /// </summary>
        /// <param name="tableInfoSql">Base query for table information.</param>
        /// <param name="cmd">Command with a connection to use.</param>
        /// <param name="spatialTables">List of found spatial tables.</param>
        private void GetViewSpatialTablesBuildMetadataStatement(string tableInfoSql, IDbCommand cmd,
            List<TableInfo> spatialTables)
        {
            // Nothing happens unless the command has an open connection and a template and list
            // are given.
            if (cmd == null || cmd.Connection == null ||
                cmd.Connection.State != ConnectionState.Open ||
                string.IsNullOrEmpty(tableInfoSql) ||
                spatialTables == null)
                return;
            KeyValuePair<string, string> tableSchemaAndName;
            var sb = new StringBuilder();
            // viewTables removes duplicates within one result, so a view referenced by several
            // columns is queried only once in that round.
            var viewTables = new HashSet<KeyValuePair<string, string>>();
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // The schema and name pair is the key used to skip views already queried in
                    // this round.
                    tableSchemaAndName = new KeyValuePair<string, string>(
                        r["table_schema"].ToString(), r["table_name"].ToString());
                    // A NULL is_view is handled as a view. Concrete tables are added once per
                    // returned row, so a table with several geometry columns gives several
                    // entries.
                    if (!r.IsDBNull(0) && !r.GetBoolean(0))
                    {
                        // concrete spatial table
                        spatialTables.Add(new TableInfo
                        {
                            TableCatalog = r["table_catalog"].ToString(),
                            TableSchema = r["table_schema"].ToString(),
                            TableName = r["table_name"].ToString(),
                            GeometryColumnName = r["column_name"].ToString()
                        });
                    }
                    else
                    {
                        // view
                        if (viewTables.Contains(tableSchemaAndName))
                            continue;
                        viewTables.Add(tableSchemaAndName);
                        // Each view adds " UNION (query)", with the template filled for that
                        // view's schema and name.
                        sb.AppendFormat(" UNION ({0})", string.Format(tableInfoSql,
                            EscapeSqlLiteral(tableSchemaAndName.Key), EscapeSqlLiteral(tableSchemaAndName.Value)));
                    }
                }
                if (!r.IsClosed)
                    r.Close();
            }
            // Seven is the length of the leading " UNION ", so more than seven characters means at
            // least one view was appended. Example: " UNION (q1) UNION (q2)" loses its first seven
            // characters and becomes WITH cte AS ((q1) UNION (q2)) SELECT * FROM cte.
            if (sb.Length > 7)
            {
                sb.Remove(0, 7).Insert(0, @"WITH cte AS (").Append(@") SELECT * FROM cte");
                cmd.CommandText = sb.ToString();
            }
            else
                cmd.CommandText = string.Empty;
        }
        /// <summary>
        /// Forwards to the ref overload of GetViewTables. Because cmd is passed by value, any
        /// replacement made through that ref does not reach this caller.
        /// </summary>
        protected override List<TableInfo> GetViewTables(DbFeatureClass dbFClass, IDbCommand cmd)
        {
            return GetViewTables(dbFClass, ref cmd);
        }
        #endregion protected override methods
    }
    #endregion classes
}

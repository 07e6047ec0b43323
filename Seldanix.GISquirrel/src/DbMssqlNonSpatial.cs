/*
 * Stores feature geometry in SQL Server without a spatial type: each shape goes into a binary
 * image column as WKB, next to four float columns that hold its bounding box, and those four
 * columns take the place of spatial indexing and filtering. Table creation builds the column list
 * first, which may rename the id and geometry columns on the shared DbFeatureClass. It then
 * creates the table, primary key, column defaults and optional per-bound indexes inside one
 * transaction. Writes fill the bounds columns from each feature's envelope, extent queries
 * aggregate them, and bounding queries compare them with a search envelope. An unknown table's
 * geometry column is found by parsing byte-array columns of its first row as WKB, while SRIDs and
 * per-type counts come back as null.
 */
using System;
using System.Collections.Generic;
using Esri = ESRI.ArcGIS.Geodatabase;
using esriGeom = ESRI.ArcGIS.Geometry;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesGDB;
using NetTopologySuite.IO;
using System.Linq;
using System.Windows;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Each command joins the shared _dbTransaction when one is pending. ADO.NET rejects a command
    /// on a connection with an open local transaction unless the command's Transaction is set to
    /// it.
    /// </summary>
    internal class DbMssqlNonSpatial : DbMssql
    {
        /// <summary>
        /// One reader held in a static field and shared by every instance. FindGeometryColumn uses
        /// it to test whether a byte array parses as WKB.
        /// </summary>
        private static WKBReader _wkbReader = new WKBReader();

        internal DbMssqlNonSpatial(ConnectionFile connectionFile) : base(connectionFile) { }
        /// <summary>
        /// Geometry is kept as WKB bytes in a plain binary image column, so the server knows
        /// nothing of its shape, type or SRID.
        /// </summary>
        protected override string GeometryFieldType { get { return "image"; } }

        /// <summary>
        /// Returns the data extent from the stored bounds columns. If the connection is not open,
        /// the envelope comes back without any coordinates set.
        /// </summary>
        internal override IEnvelope Envelope(DbFeatureClass dbFClass)
        {
            IEnvelope envOut = new EnvelopeClass();
            try
            {
                if (_dbConnection.State == ConnectionState.Open)
                {
                    try
                    {
                        using (SqlCommand cmd = _dbConnection.CreateCommand())
                        {
                            if (_dbTransaction != null) cmd.Transaction = _dbTransaction;
                            cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                            cmd.CommandText 
                                = "SELECT MIN(" + Properties.Resources.XMinColumn + "), MIN(" 
                                + Properties.Resources.YMinColumn + "), MAX(" 
                                + Properties.Resources.XMaxColumn + "), MAX(" 
                                + Properties.Resources.YMaxColumn + ") FROM " 
                                + QuoteIdentifier(dbFClass.DataSourceSchema) + "."
                                + QuoteIdentifier(dbFClass.DataSource);
                            // An aggregate without GROUP BY yields a single row, so the loop body
                            // runs once. On an empty table every MIN/MAX is NULL, so GetDouble
                            // throws and the catch below supplies the fallback extent.
                            using (SqlDataReader rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    envOut.XMin = rdr.GetDouble(0);
                                    envOut.YMin = rdr.GetDouble(1);
                                    envOut.XMax = rdr.GetDouble(2);
                                    envOut.YMax = rdr.GetDouble(3);
                                }
                            }
                        }

                        // A degenerate extent also takes the fallback. For example, a table whose
                        // only features sit at x=5 gives XMin 5 and XMax 5, which fails the check.
                        if (envOut.XMin >= envOut.XMax || envOut.YMin >= envOut.YMax)
                        {
                            throw new Exception("Invalid extent");
                        }
                    }
                    catch
                    {
                        // Any failure above, whether a query error, NULL aggregates or a
                        // degenerate extent, is replaced by the full domain of the feature class's
                        // spatial reference.
                        double xMin = 0, xMax = 0, yMin = 0, yMax = 0;
                        dbFClass.SpatialReference.GetDomain(out xMin, out xMax, out yMin, out yMax);
                        envOut.XMin = xMin;
                        envOut.YMin = yMin;
                        envOut.XMax = xMax;
                        envOut.YMax = yMax;
                    }
                }
                return envOut;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Creates the target table for an export. If the connection is missing or closed, it
        /// returns without doing anything.
        /// </summary>
        internal override void CreateNewSpatialTable(DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool createSpatialIndex, bool showMsg = true)
        {
            if (_dbConnection == null || _dbConnection.State != ConnectionState.Open) return;
            try
            {
                Esri.IFields esriFields = ((Esri.ITable)geoFeatureLayer).Fields;
                List<string> defaultCmds = new List<string>();
                // This call must come first. It can rename dbFClass.IdColumn and GeometryColumn to
                // avoid clashes, and the PRIMARY KEY statement below then reads the renamed id
                // column. It also fills defaultCmds with the column-default statements.
                List<string> cmdFields = GetListOfDbCreateTableFields(_connectionFile, dbFClass, esriFields, ref defaultCmds);

                // Only a transaction opened here is committed or rolled back here. If a caller
                // already holds _dbTransaction, the work joins it and the caller decides its
                // outcome.
                bool isTransactionOwner = (_dbTransaction == null);
                if (isTransactionOwner) _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);

                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    cmd.Transaction = _dbTransaction;
                    cmd.CommandTimeout = Properties.Settings.Default.CommandTimeout;
                    try
                    {
                        cmd.CommandText = "CREATE TABLE " + QuoteIdentifier(dbFClass.DataSourceSchema) + "."
                            + QuoteIdentifier(dbFClass.DataSource) + "(" + string.Join(",", cmdFields.ToArray()) + ")";
                        cmd.Connection = _dbConnection;
                        cmd.ExecuteNonQuery();

                        // Make the id field the table's primary key
                        cmd.CommandText = "ALTER TABLE " + QuoteIdentifier(dbFClass.DataSourceSchema) + "." + QuoteIdentifier(dbFClass.DataSource)
                            + " ADD PRIMARY KEY (" + dbFClass.IdColumn + ")";
                        cmd.Connection = _dbConnection;
                        cmd.ExecuteNonQuery();

                        // Default statements refer to columns of the new table, so they can only
                        // run after CREATE TABLE. They run in list order on the same command and
                        // transaction.
                        defaultCmds.ForEach((dc) => { cmd.CommandText = dc; cmd.ExecuteNonQuery(); });

                        // The "spatial index" is four ordinary single-column indexes, one per
                        // bounds column. Each is named schema_table_column with the identifiers
                        // unquoted, e.g. dbo_Parcels_ plus the XMin column name.
                        if (createSpatialIndex)
                        {
                            cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                            QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema),
                            UnquoteIdentifier(dbFClass.DataSource), Properties.Resources.XMinColumn)),
                            QuoteIdentifier(dbFClass.DataSourceSchema), QuoteIdentifier(dbFClass.DataSource),
                            QuoteIdentifier(Properties.Resources.XMinColumn));
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                            QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema),
                            UnquoteIdentifier(dbFClass.DataSource), Properties.Resources.YMinColumn)),
                            QuoteIdentifier(dbFClass.DataSourceSchema), QuoteIdentifier(dbFClass.DataSource),
                            QuoteIdentifier(Properties.Resources.YMinColumn));
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                                QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema),
                                UnquoteIdentifier(dbFClass.DataSource), Properties.Resources.XMaxColumn)),
                                QuoteIdentifier(dbFClass.DataSourceSchema), QuoteIdentifier(dbFClass.DataSource),
                                QuoteIdentifier(Properties.Resources.XMaxColumn));
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                            QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema),
                            UnquoteIdentifier(dbFClass.DataSource), Properties.Resources.YMaxColumn)),
                            QuoteIdentifier(dbFClass.DataSourceSchema), QuoteIdentifier(dbFClass.DataSource),
                            QuoteIdentifier(Properties.Resources.YMaxColumn));
                            cmd.ExecuteNonQuery();
                        }

                        // Clearing the field after commit or rollback lets later calls see that no
                        // transaction is pending and start their own.
                        if (isTransactionOwner) 
                        { 
                            _dbTransaction.Commit();
                            _dbTransaction = null;
                        }
                    }
                    catch
                    {
                        // On any failure, a transaction owned here is rolled back, so the table,
                        // key, defaults and indexes are undone together, and the exception is
                        // rethrown.
                        if (isTransactionOwner)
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
        /// Creates the same four bounds-column indexes, under the same names, as
        /// CreateNewSpatialTable does when createSpatialIndex is true. On SQL Server, CREATE INDEX
        /// fails when an index of that name already exists on the table. The envelope argument is
        /// not read. The method returns true once all four statements have run, and any SQL error
        /// propagates.
        /// </summary>
        internal override bool CreateSpatialIndex(DbFeatureClass dbFClass, ref IEnvelope envelope, bool showMsg = true)
        {
            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                if (_dbTransaction != null) cmd.Transaction = _dbTransaction;
                cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                        QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema),
                        UnquoteIdentifier(dbFClass.DataSource), Properties.Resources.XMinColumn)),
                        QuoteIdentifier(dbFClass.DataSourceSchema), QuoteIdentifier(dbFClass.DataSource),
                        QuoteIdentifier(Properties.Resources.XMinColumn));
                cmd.ExecuteNonQuery();

                cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema),
                UnquoteIdentifier(dbFClass.DataSource), Properties.Resources.YMinColumn)),
                QuoteIdentifier(dbFClass.DataSourceSchema), QuoteIdentifier(dbFClass.DataSource),
                QuoteIdentifier(Properties.Resources.YMinColumn));
                cmd.ExecuteNonQuery();

                cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                        QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema),
                        UnquoteIdentifier(dbFClass.DataSource), Properties.Resources.XMaxColumn)),
                        QuoteIdentifier(dbFClass.DataSourceSchema), QuoteIdentifier(dbFClass.DataSource),
                        QuoteIdentifier(Properties.Resources.XMaxColumn));
                cmd.ExecuteNonQuery();

                cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema),
                UnquoteIdentifier(dbFClass.DataSource), Properties.Resources.YMaxColumn)),
                QuoteIdentifier(dbFClass.DataSourceSchema), QuoteIdentifier(dbFClass.DataSource),
                QuoteIdentifier(Properties.Resources.YMaxColumn));
                cmd.ExecuteNonQuery();

                return true;
            }
        }
        
        internal override List<string> BuildSelectList(Array fieldMap, Esri.IFields fields, DbFeatureClass dbFClass, int idColumnOrdinal, int geomColumnOrdinal, string esriShapeLengthField, string esriShapeAreaField)
        {
            return base.BuildSelectList(fieldMap, fields, dbFClass, idColumnOrdinal, geomColumnOrdinal, esriShapeLengthField, esriShapeAreaField);
        }

        /// <summary>
        /// Nothing to rebuild: SQL Server maintains ordinary column indexes on every insert and
        /// update, so the bounds indexes stay current after editing.
        /// </summary>
        internal override bool RebuildSpatialIndexAfterEditing(DbFeatureClass dbFClass, IEnvelope newBounds, bool showMsg = true)
        {
            return true;
        }

        /// <summary>
        /// Per-geometry-type counts are not produced for WKB blobs, so callers receive null instead
        /// of a reader and must handle that.
        /// </summary>
        internal override IDataReader FeatureCountByGeometryType(DbFeatureClass dbFClass)
        {
            return null;
        }

        /// <summary>
        /// The stored WKB carries no SRID column to group by, so callers receive null instead of a
        /// reader.
        /// </summary>
        internal override IDataReader FeatureCountBySrid(DbFeatureClass dbFClass)
        {
            return null;
        }

        /// <summary>
        /// The table's geometry type is taken from its data rather than from metadata.
        /// fromConstraintOnly is not read.
        /// </summary>
        internal override esriGeom.esriGeometryType TableGeometryType(string tableName, ref string geometryColumn, string tableSchema = null, bool fromConstraintOnly = false)
        {
            // Without a tableSchema the table name resolves against the connection's default
            // schema.
            string sql = string.Format("SELECT * FROM {0}", QualifyTableName(tableSchema, tableName, true));

            return RowSetGeometryType(sql, ref geometryColumn);
        }

        /// <summary>
        /// geometryColumn is overwritten only when a WKB column is found. Otherwise the caller's
        /// value is left as it was and esriGeometryNull is returned.
        /// </summary>
        internal override esriGeom.esriGeometryType RowSetGeometryType(string sql, ref string geometryColumn)
        {
            esriGeom.esriGeometryType geomType;
            string column = FindGeometryColumn(sql, out geomType);

            if (column != null)
            {
                geometryColumn = column;
                return geomType;
            }
            else
            {
                return esriGeom.esriGeometryType.esriGeometryNull;
            }
        }

        /// <summary>
        /// No SRID can be read for these tables. Both SRID methods return null and leave
        /// geometryColumn unchanged.
        /// </summary>
        internal override int? TableSrid(string tableName, ref string geometryColumn, string tableSchema = null, bool fromConstraintOnly = false)
        {
            return null;
        }

        internal override int? RowSetSrid(string sql, ref string geometryColumn)
        {
            return null;
        }

        /// <summary>
        /// The query is wrapped in a CTE so that only its first row is fetched. The sql must
        /// therefore be valid inside a CTE. For instance, SQL Server rejects an ORDER BY there
        /// unless TOP or OFFSET is also given.
        /// </summary>
        private string FindGeometryColumn(string sql, out esriGeom.esriGeometryType geomType)
        {
            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                if (_dbTransaction != null) cmd.Transaction = _dbTransaction;
                cmd.CommandText = string.Format("WITH cte AS ({0}) SELECT TOP 1 * FROM cte", sql);
                return FindGeometryColumn(cmd, out geomType);
            }
        }

        /// <summary>
        /// Detection depends on the data. An empty result, or a NULL in the real geometry column of
        /// the first row, means that column is not recognised and null is returned.
        /// </summary>
        private string FindGeometryColumn(SqlCommand cmd, out esriGeom.esriGeometryType geomType)
        {
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                DataTable dt = new DataTable();
                da.Fill(dt);

                if (dt.Rows.Count == 1)
                {
                    // We read only the first row just to check metadata, so we only need one row...
                    DataRow dr = dt.Rows[0];
                    // Search the columns for a byte array. If one is found, try to read it as a geometry...
                    foreach (DataColumn dc in dt.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(byte[])))
                    {
                        // Columns are tried in result order. The first non-null byte array that
                        // parses wins, so a different binary column that happens to hold valid WKB
                        // and comes earlier would be chosen.
                        byte[] colVal = dr.Field<byte[]>(dc);

                        if (colVal != null)
                        {
                            // If success, then assume that this is the geometry column...
                            try
                            {
                                global::NetTopologySuite.Geometries.Geometry geom = _wkbReader.Read(colVal);
                                if (geom != null)
                                {
                                    // Line-like types, including curves and multi-lines, map to
                                    // polyline, and polygon-like types map to polygon. Any other
                                    // type, such as a geometry collection, still returns the
                                    // column name, but with esriGeometryNull as its type.
                                    switch (geom.OgcGeometryType)
                                    {
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.Point:
                                            geomType = esriGeom.esriGeometryType.esriGeometryPoint;
                                            break;
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.MultiPoint:
                                            geomType = esriGeom.esriGeometryType.esriGeometryMultipoint;
                                            break;
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.LineString:
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.MultiLineString:
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.CircularString:
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.CompoundCurve:
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.MultiCurve:
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.Curve:
                                            geomType = esriGeom.esriGeometryType.esriGeometryPolyline;
                                            break;
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.Polygon:
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.MultiPolygon:
                                        case global::NetTopologySuite.Geometries.OgcGeometryType.CurvePolygon:
                                            geomType = esriGeom.esriGeometryType.esriGeometryPolygon;
                                            break;
                                        default:
                                            geomType = esriGeom.esriGeometryType.esriGeometryNull;
                                            break;
                                    }
                                    return dc.ColumnName;
                                }
                            }
                            catch
                            {
                                // Ignore exceptions. That column may not be the geometry column...
                            }
                        }
                    }
                }
            }

            // If we get here, we could not locate the geometry column, or the geometry type...
            geomType = esriGeom.esriGeometryType.esriGeometryNull;
            return null;
        }

        /// <summary>
        /// Builds the column definitions for CREATE TABLE in a fixed order: id and geometry first,
        /// then the copied source fields, then derived columns. It also appends default statements
        /// to defaultCmds, which is passed by ref so they accumulate in the caller's list.
        /// </summary>
        protected override List<string> GetListOfDbCreateTableFields(ConnectionFile connectionFile, DbFeatureClass dbFClass, Esri.IFields fields, ref List<string> defaultCmds)
        {
            List<string> outFields = new List<string>();
            string dbFieldType = null;

            // Create special case id and geometry fields first...
            string fieldName = GISquirrelUtilities.MakeUnique(dbFClass.IdColumn, fields, ColumnTypes.Oid);
            // MakeUnique may return a new name when the source fields clash. The renamed value is
            // written back to dbFClass, so every later statement, and the caller's object, uses
            // the new name.
            if (fieldName != dbFClass.IdColumn) dbFClass.IdColumn = fieldName;
            fieldName = GISquirrelUtilities.MakeUnique(dbFClass.GeometryColumn, fields, ColumnTypes.Geometry);
            if (fieldName != dbFClass.GeometryColumn) dbFClass.GeometryColumn = fieldName;
            outFields.Add(string.Format("{0} {1} NOT NULL", QuoteIdentifier(dbFClass.IdColumn), IdFieldType));
            outFields.Add(string.Format("{0} {1} NULL", QuoteIdentifier(dbFClass.GeometryColumn),
                ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeGeometry, 0)));

            // Create fields from the source feature class...
            for (int colIndex = 0; colIndex < fields.FieldCount; colIndex++)
            {
                Esri.IField field = fields.get_Field(colIndex);
                // A null database type means the source field's type has no mapping, and the field
                // is skipped.
                dbFieldType = ConvertEsriToDbFieldType(field.Type, field.Length);

                // Field is not one of the fields we care about OR is not editable, so don't create it...
                if (dbFieldType != null
                    && field.Type != esriFieldType.esriFieldTypeGeometry
                    && field.Editable == true
                    )
                {
                    // Copied columns are always nullable, even if the source field is not.
                    // Defaults are applied afterwards by separate statements.
                    outFields.Add(QuoteIdentifier(field.Name) + " " + dbFieldType + " NULL");

                    // Handle default values for nullable and not-nullable fields...
                    string defaultCmd = SetColumnDefault(dbFClass.DataSourceSchema, dbFClass.DataSource, field);
                    if (!string.IsNullOrEmpty(defaultCmd)) defaultCmds.Add(defaultCmd);
                }
            }

            // Create special case and extension fields (like Shape_Length) at the end to make inserting rows easier...
            switch (dbFClass.GeometryType)
            {
                case esriGeom.esriGeometryType.esriGeometryPolyline:
                    if (fields.FindField(Properties.Resources.ShapeLengthColumn) == -1) outFields.Add(QuoteIdentifier(Properties.Resources.ShapeLengthColumn) + " " + ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0));
                    break;
                case esriGeom.esriGeometryType.esriGeometryPolygon:
                case esriGeom.esriGeometryType.esriGeometryAny:
                    if (fields.FindField(Properties.Resources.ShapeLengthColumn) == -1) outFields.Add(QuoteIdentifier(Properties.Resources.ShapeLengthColumn) + " " + ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0));
                    if (fields.FindField(Properties.Resources.ShapeAreaColumn) == -1) outFields.Add(QuoteIdentifier(Properties.Resources.ShapeAreaColumn) + " " + ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0));
                    break;
            }
            // Add Last_Edited_By column to store Esri's "user" value...
            if (fields.FindField(Properties.Resources.LastEditedByColumn) == -1) outFields.Add(QuoteIdentifier(Properties.Resources.LastEditedByColumn) + " " + DefaultTextFieldType + " NULL");
            // Add Last_Edited_Date column to store Esri's "date" value...
            if (fields.FindField(Properties.Resources.LastEditedDateColumn) == -1) outFields.Add(QuoteIdentifier(Properties.Resources.LastEditedDateColumn) + " " + DefaultDateFieldType + " NULL");
            // Add Locked_By column to store SDE's "user" value...
            if (fields.FindField(Properties.Resources.LockedByColumn) == -1) outFields.Add(QuoteIdentifier(Properties.Resources.LockedByColumn) + " " + DefaultTextFieldType + " NULL");
            // Add Envelope Columns to store bounds (xMin, yMin, xMax, yMax)...
            if (fields.FindField(Properties.Resources.XMinColumn) == -1) outFields.Add(QuoteIdentifier(Properties.Resources.XMinColumn) + " FLOAT NULL");
            if (fields.FindField(Properties.Resources.YMinColumn) == -1) outFields.Add(QuoteIdentifier(Properties.Resources.YMinColumn) + " FLOAT NULL");
            if (fields.FindField(Properties.Resources.XMaxColumn) == -1) outFields.Add(QuoteIdentifier(Properties.Resources.XMaxColumn) + " FLOAT NULL");
            if (fields.FindField(Properties.Resources.YMaxColumn) == -1) outFields.Add(QuoteIdentifier(Properties.Resources.YMaxColumn) + " FLOAT NULL");
            return outFields;
        }

        /// <summary>
        /// Collects the parameter values for inserting or updating one feature. The geometry goes
        /// in as WKB, followed by edit tracking, length/area, the key, the bounds and then the
        /// attributes.
        /// </summary>
        protected override void AddParametersToFeatureCommand(SqlCommand cmd, DbParametersMssql dbParameters, DbFeatureClass dbFClass, IFeature feature, bool insertPK, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEdeditedBy, bool insertLastEditedDate)
        {
            try
            {
                // A feature without a shape gets NULL in the nullable geometry and bound columns.
                dbParameters.AddParameter(dbFClass.GeometryColumn, feature.Shape == null ? (object)System.Data.SqlTypes.SqlBinary.Null : ShapeConversions.ConvertEsriGeometryToWkb(feature.Shape, dbFClass.SpatialReference));

                // Add user name and date/time...
                if (insertLastEdeditedBy) dbParameters.AddParameter(Properties.Resources.LastEditedByColumn, UserName);
                if (insertLastEditedDate) dbParameters.AddParameter(Properties.Resources.LastEditedDateColumn, DateTime.Now);

                dbParameters.AddShapeLengthAreaParameters(dbFClass, feature, esriLengthField, esriAreaField);

                Esri.IFields esriFields = feature.Fields;
                // The key is chosen like this. With insertPK true and pkVal null, the feature's
                // OID is used if it has one. With pkVal given, pkVal is used whatever insertPK is.
                // With insertPK false and pkVal null, no key parameter is added.
                bool usePrimaryKeyName = insertPK && pkVal == null;
                if (usePrimaryKeyName && feature.HasOID)
                {
                    dbParameters.AddParameter(dbFClass.IdColumn, feature.OID);
                }
                else if (pkVal != null)
                {
                    dbParameters.AddParameter(dbFClass.IdColumn, pkVal);
                }

                // Add envelope values since the envelopes may have already been calculated,
                // but in case they haven't just use the (potentially slower) Esri Shape.Extent value if necessary...
                if (esriFields.FindField(Properties.Resources.XMinColumn) == -1) dbParameters.AddParameter(Properties.Resources.XMinColumn, feature.Shape?.Envelope.XMin);
                if (esriFields.FindField(Properties.Resources.YMinColumn) == -1) dbParameters.AddParameter(Properties.Resources.YMinColumn, feature.Shape?.Envelope.YMin);
                if (esriFields.FindField(Properties.Resources.XMaxColumn) == -1) dbParameters.AddParameter(Properties.Resources.XMaxColumn, feature.Shape?.Envelope.XMax);
                if (esriFields.FindField(Properties.Resources.YMaxColumn) == -1) dbParameters.AddParameter(Properties.Resources.YMaxColumn, feature.Shape?.Envelope.YMax);

                // Add attribute fields...
                string fieldName = null;
                for (int i = 0; i < esriFields.FieldCount; i++)
                {
                    Esri.IField field = esriFields.get_Field(i);
                    // Shapefile OID field has a name value of FID, but the alias value for the OID field is "OBJECTID" and the 
                    // driver translates that as "OID". When intializing the DB field names, we use the field's name property. 
                    // However, feature fields for OID fields are named "OID". Hence, to be able to look up OID values via the field name,
                    // we need to use the field name instead of the field alias as we do for other fields. 
                    fieldName = (usePrimaryKeyName) ? field.Name : field.AliasName;
                    if (ConvertEsriToDbFieldType(field.Type, field.Length) != null
                        && field.Editable == true
                        && field.Type != esriFieldType.esriFieldTypeGeometry
                        && field.Type != esriFieldType.esriFieldTypeOID
                        && !field.Name.Equals(esriLengthField)
                        && !field.Name.Equals(esriAreaField)
                        && !dbParameters.FieldList().Contains(fieldName)
                    )
                    {
                        // A source field named like a bounds column, compared case-insensitively,
                        // gets the value computed from the current shape instead of its stored
                        // attribute, so the bounds always match the geometry being written.
                        if (fieldName.Equals(Properties.Resources.XMinColumn, StringComparison.CurrentCultureIgnoreCase))
                        {
                            dbParameters.AddParameter(Properties.Resources.XMinColumn, feature.Shape?.Envelope.XMin);
                        }
                        else if (fieldName.Equals(Properties.Resources.YMinColumn, StringComparison.CurrentCultureIgnoreCase))
                        {
                            dbParameters.AddParameter(Properties.Resources.YMinColumn, feature.Shape?.Envelope.YMin);
                        }
                        else if (fieldName.Equals(Properties.Resources.XMaxColumn, StringComparison.CurrentCultureIgnoreCase))
                        {
                            dbParameters.AddParameter(Properties.Resources.XMaxColumn, feature.Shape?.Envelope.XMax);
                        }
                        else if (fieldName.Equals(Properties.Resources.YMaxColumn, StringComparison.CurrentCultureIgnoreCase))
                        {
                            dbParameters.AddParameter(Properties.Resources.YMaxColumn, feature.Shape?.Envelope.YMax);
                        }
                        else
                        {
                            dbParameters.AddParameter(fieldName, feature.get_Value(i));
                        }
                    }
                }

                cmd.Parameters.AddRange(dbParameters.Parameters());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns a WHERE fragment that keeps rows whose stored box overlaps the envelope. Format
        /// slots 4 to 7 are the envelope's XMin, XMax, YMin and YMax. For example, with envelope
        /// (0,0)-(10,10), a row with XMin 5, XMax 15, YMin -3 and YMax 2 passes every test and is
        /// kept, while a row with XMin 11 fails the first test. Rows whose bounds are NULL make
        /// each comparison unknown and are excluded. Invariant culture keeps the decimal separator
        /// a period inside the SQL text.
        /// </summary>
        protected override string GetBoundingQuery(IEnvelope envelope, DbFeatureClass dbFClass)
        {
            // Without an envelope no spatial filter applies.
            if (envelope == null)
            {
                return null;
            }
            return string.Format(
                CultureInfo.InvariantCulture,
                "NOT {0} > {5} AND NOT {1} > {7} AND NOT {2} < {4} AND NOT {3} < {6}",
                QuoteIdentifier(Properties.Resources.XMinColumn),
                QuoteIdentifier(Properties.Resources.YMinColumn),
                QuoteIdentifier(Properties.Resources.XMaxColumn),
                QuoteIdentifier(Properties.Resources.YMaxColumn),
                envelope.XMin, envelope.XMax, envelope.YMin, envelope.YMax
                );
        }

        /// <summary>
        /// Converts a geometry to WKB using its own spatial reference, unlike
        /// AddParametersToFeatureCommand, which uses the feature class's reference. A null geometry
        /// returns null.
        /// </summary>
        protected override object GetGeometry(IGeometry g)
        {
            if (g != null)
            {
                return ShapeConversions.ConvertEsriGeometryToWkb(g, g.SpatialReference);
            }
            else
            {
                return null;
            }
        }
    }
}

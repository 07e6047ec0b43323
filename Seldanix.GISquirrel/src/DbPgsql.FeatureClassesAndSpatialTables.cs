using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Npgsql;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    internal partial class DbPgsql : DbBaseClass
    {
        #region Versions
        /// <summary>
        /// Reads the server and PostGIS versions into the version fields. False when the database
        /// cannot be reached or has no PostGIS. A connection that was closed is closed again.
        /// </summary>
        private bool GetPostGisVersion()
        {
            var priorState = _dbConnection.State;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    _dbConnection.Open();

                _pgsqlVersionMajor = _dbConnection.PostgreSqlVersion.Major;
                _pgsqlVersionMinor = _dbConnection.PostgreSqlVersion.Minor;

                using (var cmd = _dbConnection.CreateCommand())
                {
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    cmd.CommandText = "SELECT postgis_lib_version()";
                    // e.g. "3.3.2"
                    string[] version = cmd.ExecuteScalar().ToString().Split('.');
                    _postGisVersionMajor = int.Parse(version[0]);
                    _postGisVersionMinor = int.Parse(version[1]);
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (priorState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                    _dbConnection.Close();
            }
        }

        /// <summary>
        /// The first schema of the search path that exists. A connection that was closed is
        /// closed again.
        /// </summary>
        protected override string ReadUserDefaultSchema()
        {
            var priorState = _dbConnection.State;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    _dbConnection.Open();

                using (var cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                        cmd.Transaction = _dbTransaction;

                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    cmd.CommandText = "SELECT current_schema()";
                    return cmd.ExecuteScalar() as string;
                }
            }
            finally
            {
                if (priorState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                    _dbConnection.Close();
            }
        }
        #endregion

        #region Feature class metadata
        internal override int CountFeatureClass(DbFeatureClass dbFClass)
        {
            var priorState = _dbConnection.State;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    _dbConnection.Open();

                using (var cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                        cmd.Transaction = _dbTransaction;

                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    string pName = ParameterName(_featureClassNameColumn);
                    cmd.CommandText = "SELECT COUNT(*) FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) +
                                      " WHERE " + QuoteIdentifier(_featureClassNameColumn) + " = " + pName;
                    cmd.Parameters.Add(new NpgsqlParameter(pName, dbFClass.UnqualifiedName));
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            finally
            {
                if (priorState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                    _dbConnection.Close();
            }
        }

        /// <summary>
        /// Registers the feature class in the metadata table.
        /// </summary>
        internal override void InsertFeatureClass(DbFeatureClass dbFClass)
        {
            // The display names of GeometryTypeConverter (Point, Multipoint, Polyline, Polygon),
            // written here without it because it cannot load where WPF is absent.
            string geometryType = string.Empty;
            switch (dbFClass.GeometryType)
            {
                case esriGeometryType.esriGeometryPoint:
                case esriGeometryType.esriGeometryMultipoint:
                case esriGeometryType.esriGeometryPolyline:
                case esriGeometryType.esriGeometryPolygon:
                    geometryType = dbFClass.GeometryType.ToString().Substring("esriGeometry".Length);
                    break;
            }
            WriteFeatureClass(dbFClass, geometryType, null);
        }

        /// <summary>
        /// Rewrites the metadata row of originalName (unqualified) from dbFClass. Domain rows follow
        /// a rename through their ON UPDATE CASCADE key.
        /// </summary>
        internal override void UpdateFeatureClass(DbFeatureClass dbFClass, string originalName)
        {
            WriteFeatureClass(dbFClass, dbFClass.GeometryTypeString, originalName);
        }

        /// <summary>
        /// INSERT of the metadata row, or UPDATE of the row named originalName when one is given.
        /// </summary>
        private void WriteFeatureClass(DbFeatureClass dbFClass, string geometryType, string originalName)
        {
            var priorState = _dbConnection.State;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    _dbConnection.Open();

                using (var cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                        cmd.Transaction = _dbTransaction;

                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    var values = new Dictionary<string, object>
                    {
                        { _featureClassNameColumn, dbFClass.UnqualifiedName },
                        { _featureClassEditingGroupColumn, dbFClass.EditingGroup },
                        { _featureClassDataSourceSchemaColumn, dbFClass.DataSourceSchema },
                        { _featureClassDataSourceColumn, dbFClass.DataSource },
                        { _featureClassDataSourceTypeColumn, dbFClass.DataSourceType.ToString() },
                        { _featureClassIdColumnColumn, dbFClass.IdColumn },
                        { _featureClassGeometryColumnColumn, dbFClass.GeometryColumn },
                        { _featureClassGeometryTypeColumn, geometryType },
                        // A null SpatialReference throws here.
                        { _featureClassSpatialReferenceColumn, dbFClass.SpatialReference.FactoryCode }
                    };
                    var columns = new List<string>();
                    var parameters = new List<string>();
                    var sets = new List<string>();
                    foreach (var value in values)
                    {
                        columns.Add(QuoteIdentifier(value.Key));
                        parameters.Add(ParameterName(value.Key));
                        sets.Add(QuoteIdentifier(value.Key) + " = " + ParameterName(value.Key));
                        cmd.Parameters.Add(new NpgsqlParameter(ParameterName(value.Key), value.Value ?? DBNull.Value));
                    }

                    if (originalName == null)
                    {
                        cmd.CommandText = "INSERT INTO " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) +
                                          " (" + string.Join(",", columns) + ") VALUES (" + string.Join(",", parameters) + ")";
                    }
                    else
                    {
                        string pOriginalName = ParameterName("originalName");
                        cmd.CommandText = "UPDATE " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) +
                                          " SET " + string.Join(",", sets) + " WHERE " + QuoteIdentifier(_featureClassNameColumn) + " = " + pOriginalName;
                        cmd.Parameters.Add(new NpgsqlParameter(pOriginalName, originalName));
                    }
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                if (priorState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                    _dbConnection.Close();
            }
        }

        /// <summary>
        /// Removes the metadata row. Its domain rows go with it (ON DELETE CASCADE), and the
        /// domains table trigger drops lookup tables no other feature class uses.
        /// </summary>
        internal override void DeleteFeatureClass(string dbFeatureClassName)
        {
            var priorState = _dbConnection.State;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    _dbConnection.Open();

                using (var cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                        cmd.Transaction = _dbTransaction;

                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    string pName = ParameterName(_featureClassNameColumn);
                    cmd.CommandText = "DELETE FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) +
                                      " WHERE " + QuoteIdentifier(_featureClassNameColumn) + " = " + pName;
                    cmd.Parameters.Add(new NpgsqlParameter(pName, dbFeatureClassName));
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                if (priorState == ConnectionState.Closed && _dbConnection.State != ConnectionState.Closed)
                    _dbConnection.Close();
            }
        }

        /// <summary>
        /// All rows of the metadata table, in name order.
        /// </summary>
        internal override DbFeatureClassDataSet.DbFeatureClassDataTable GetFeatureClassTable()
        {
            var table = new DbFeatureClassDataSet.DbFeatureClassDataTable();
            using (var cmd = _dbConnection.CreateCommand())
            {
                if (_dbTransaction != null)
                    cmd.Transaction = _dbTransaction;

                cmd.CommandTimeout = Settings.Default.CommandTimeout;
                cmd.CommandText = "SELECT " +
                                  QuoteIdentifier(_featureClassNameColumn) + " AS \"Name\"," +
                                  QuoteIdentifier(_featureClassEditingGroupColumn) + " AS \"EditingGroup\"," +
                                  QuoteIdentifier(_featureClassDataSourceSchemaColumn) + " AS \"DataSourceSchema\"," +
                                  QuoteIdentifier(_featureClassDataSourceColumn) + " AS \"DataSource\"," +
                                  QuoteIdentifier(_featureClassDataSourceTypeColumn) + " AS \"DataSourceType\"," +
                                  QuoteIdentifier(_featureClassIdColumnColumn) + " AS \"IdColumn\"," +
                                  QuoteIdentifier(_featureClassGeometryColumnColumn) + " AS \"GeometryColumn\"," +
                                  QuoteIdentifier(_featureClassGeometryTypeColumn) + " AS \"GeometryType\"," +
                                  QuoteIdentifier(_featureClassSpatialReferenceColumn) + " AS \"SpatialReference\"" +
                                  " FROM " + QualifyTableName(FeatureClassTableSchema, FeatureClassTableName) +
                                  " ORDER BY " + QuoteIdentifier(_featureClassNameColumn);
                using (var da = new NpgsqlDataAdapter(cmd))
                {
                    da.Fill(table);
                }
            }
            return table;
        }
        #endregion

        #region Spatial
        /// <summary>
        /// The extent of the data. If it is empty or has no width or height, or reading it fails,
        /// the spatial reference domain is used instead.
        /// </summary>
        internal override IEnvelope Envelope(DbFeatureClass dbFClass)
        {
            IEnvelope bbox = new EnvelopeClass();
            bbox.SpatialReference = dbFClass.SpatialReference;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;

                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        cmd.CommandText = string.Format("SELECT ST_XMin(e),ST_YMin(e),ST_XMax(e),ST_YMax(e) FROM (SELECT ST_Extent({0}) AS e FROM {1}) t",
                            QuoteIdentifier(dbFClass.GeometryColumn),
                            QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true));
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read() && !rdr.IsDBNull(0))
                            {
                                bbox.XMin = rdr.GetDouble(0);
                                bbox.YMin = rdr.GetDouble(1);
                                bbox.XMax = rdr.GetDouble(2);
                                bbox.YMax = rdr.GetDouble(3);
                            }
                        }
                    }
                }

                if (bbox.IsEmpty || bbox.XMin >= bbox.XMax || bbox.YMin >= bbox.YMax)
                    GetBoundingBoxOfSpatialReference(bbox, dbFClass.SpatialReference);

                return bbox;
            }
            catch
            {
                GetBoundingBoxOfSpatialReference(bbox, dbFClass.SpatialReference);
                return bbox;
            }
        }

        private static void GetBoundingBoxOfSpatialReference(IEnvelope envelope, ISpatialReference spatRef)
        {
            if (spatRef != null)
            {
                double xMin, xMax, yMin, yMax;
                spatRef.GetDomain(out xMin, out xMax, out yMin, out yMax);
                envelope.XMin = xMin;
                envelope.YMin = yMin;
                envelope.XMax = xMax;
                envelope.YMax = yMax;
            }
        }

        /// <summary>
        /// Creates the table from the layer's fields, with its primary key, column defaults and,
        /// when asked, a spatial index. Runs in the caller's transaction, or in its own serializable
        /// one, which a failure at any step rolls back.
        /// </summary>
        internal override void CreateNewSpatialTable(DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool createSpatialIndex, bool showMsg = true)
        {
            if (_dbConnection == null || _dbConnection.State != ConnectionState.Open) { return; }

            IFields fields = ((ITable)geoFeatureLayer).Fields;
            var defaultCmds = new List<string>();
            bool closeTransaction = (_dbTransaction == null);
            // May rename IdColumn and GeometryColumn on dbFClass to avoid clashes.
            List<string> createSql = GetListOfDbCreateTableFields(_connectionFile, dbFClass, fields, ref defaultCmds);

            if (closeTransaction)
                _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);

            using (var cmd = _dbConnection.CreateCommand())
            {
                cmd.Transaction = _dbTransaction;
                cmd.CommandTimeout = Settings.Default.CommandTimeout;
                try
                {
                    string tableName = QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
                    cmd.CommandText = string.Format("CREATE TABLE {0} ({1})", tableName, string.Join(",", createSql.ToArray()));
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = string.Format("ALTER TABLE {0} ADD PRIMARY KEY ({1})", tableName, QuoteIdentifier(dbFClass.IdColumn));
                    cmd.ExecuteNonQuery();

                    foreach (string defaultCmd in defaultCmds)
                    {
                        cmd.CommandText = defaultCmd;
                        cmd.ExecuteNonQuery();
                    }

                    IEnvelope bbox = null;
                    if (createSpatialIndex && !CreateSpatialIndex(dbFClass, ref bbox, showMsg))
                        throw new Exception(string.IsNullOrEmpty(_createSpatialIndexErrorMessage) ? "Failed to create spatial index." : _createSpatialIndexErrorMessage);

                    if (closeTransaction)
                    {
                        _dbTransaction.Commit();
                        _dbTransaction = null;
                    }
                }
                catch
                {
                    if (closeTransaction)
                    {
                        _dbTransaction.Rollback();
                        _dbTransaction = null;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Column definitions for a new table: id, geometry (typed by the OGC type and SRID of the
        /// feature class), the editable fields of the source, shape length and area as the
        /// geometry type needs them, and the editing columns the source lacks. Names are formatted
        /// as the inserts and the lock statements write them.
        /// </summary>
        protected override List<string> GetListOfDbCreateTableFields(ConnectionFile connectionFile, DbFeatureClass dbFClass, IFields fields, ref List<string> defaultCmds)
        {
            var createSql = new List<string>();

            string uniqueName = GISquirrelUtilities.MakeUnique(dbFClass.IdColumn, fields, ColumnTypes.Oid);
            if (uniqueName != dbFClass.IdColumn)
                dbFClass.IdColumn = uniqueName;
            uniqueName = GISquirrelUtilities.MakeUnique(dbFClass.GeometryColumn, fields, ColumnTypes.Geometry);
            if (uniqueName != dbFClass.GeometryColumn)
                dbFClass.GeometryColumn = uniqueName;

            string geometryOgc = dbFClass.GeometryTypeStringOgc;
            createSql.Add(string.Format("{0} {1} NOT NULL", QuoteIdentifier(dbFClass.IdColumn), IdFieldType));
            createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(dbFClass.GeometryColumn),
                string.IsNullOrEmpty(geometryOgc) ? GeometryFieldType : string.Format("{0}({1},{2})", GeometryFieldType, geometryOgc, dbFClass.SpatialReference.FactoryCode)));

            for (int o = 0; o < fields.FieldCount; o++)
            {
                IField field = fields.get_Field(o);
                string fieldType = ConvertEsriToDbFieldType(field.Type, field.Length);
                if (!string.IsNullOrEmpty(fieldType) && field.Type != esriFieldType.esriFieldTypeGeometry && field.Editable)
                {
                    createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(FormatColumnName(field.Name)), fieldType));

                    // The default is set on the column under the name it was created with.
                    IFieldEdit column = new FieldClass();
                    column.Name = FormatColumnName(field.Name);
                    column.Type = field.Type;
                    column.DefaultValue = field.DefaultValue;
                    string defaultCmd = SetColumnDefault(dbFClass.DataSourceSchema, dbFClass.DataSource, column);
                    if (!string.IsNullOrEmpty(defaultCmd))
                        defaultCmds.Add(defaultCmd);
                }
            }

            string doubleType = ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0);
            if ((dbFClass.GeometryType == esriGeometryType.esriGeometryPolyline || dbFClass.GeometryType == esriGeometryType.esriGeometryPolygon) &&
                fields.FindField(Resources.ShapeLengthColumn) == -1)
                createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(FormatColumnName(Resources.ShapeLengthColumn)), doubleType));
            if (dbFClass.GeometryType == esriGeometryType.esriGeometryPolygon && fields.FindField(Resources.ShapeAreaColumn) == -1)
                createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(FormatColumnName(Resources.ShapeAreaColumn)), doubleType));

            if (fields.FindField(Resources.LastEditedByColumn) == -1)
                createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(FormatColumnName(Resources.LastEditedByColumn)), DefaultTextFieldType));
            if (fields.FindField(Resources.LastEditedDateColumn) == -1)
                createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(FormatColumnName(Resources.LastEditedDateColumn)), DefaultDateFieldType));
            if (fields.FindField(Resources.LockedByColumn) == -1)
                createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(FormatColumnName(Resources.LockedByColumn)), DefaultTextFieldType));

            return createSql;
        }

        /// <summary>
        /// Creates a GiST index on the geometry column; PostGIS needs no bounds, so the envelope is
        /// not used. A failure keeps its message in _createSpatialIndexErrorMessage and gives false.
        /// </summary>
        internal override bool CreateSpatialIndex(DbFeatureClass dbFClass, ref IEnvelope envelope, bool showMsg = true)
        {
            try
            {
                using (var cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                        cmd.Transaction = _dbTransaction;

                    cmd.CommandText = string.Format("CREATE INDEX ON {0} USING GIST ({1})",
                        QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true),
                        QuoteIdentifier(dbFClass.GeometryColumn));
                    // Building the index on a large table can take far longer than the normal
                    // command timeout.
                    cmd.CommandTimeout = 1800;
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception err)
            {
                _createSpatialIndexErrorMessage = err.Message;
            }
            return false;
        }

        /// <summary>
        /// Open reader of geometry type (STGeometryType) and count, which the caller closes. Null
        /// when the connection is not open.
        /// </summary>
        internal override IDataReader FeatureCountByGeometryType(DbFeatureClass dbFClass)
        {
            return FeatureCountBy(dbFClass, "GeometryType({0})", "STGeometryType");
        }

        /// <summary>
        /// Open reader of SRID (STSrid) and count, which the caller closes. Null when the
        /// connection is not open.
        /// </summary>
        internal override IDataReader FeatureCountBySrid(DbFeatureClass dbFClass)
        {
            return FeatureCountBy(dbFClass, "ST_SRID({0})", "STSrid");
        }

        private IDataReader FeatureCountBy(DbFeatureClass dbFClass, string groupExpression, string groupName)
        {
            if (_dbConnection == null || _dbConnection.State != ConnectionState.Open)
                return null;

            using (var cmd = _dbConnection.CreateCommand())
            {
                if (_dbTransaction != null)
                    cmd.Transaction = _dbTransaction;

                cmd.CommandTimeout = Settings.Default.CommandTimeout;
                string group = string.Format(groupExpression, QuoteIdentifier(dbFClass.GeometryColumn));
                cmd.CommandText = string.Format("SELECT {0} AS {1},COUNT(*) AS count FROM {2} GROUP BY {0}",
                    group, QuoteIdentifier(groupName), QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true));
                return cmd.ExecuteReader();
            }
        }

        /// <summary>
        /// The filter on rows whose geometry box overlaps the envelope, with the envelope and SRID
        /// added to the command as parameters, or null without an envelope or spatial reference.
        /// </summary>
        private string GetBoundingQuery(IEnvelope envelope, DbFeatureClass dbFClass, NpgsqlCommand cmd)
        {
            if (dbFClass != null && dbFClass.SpatialReference != null && envelope != null && !envelope.IsEmpty)
            {
                string[] names = { ParameterName("xmin"), ParameterName("ymin"), ParameterName("xmax"), ParameterName("ymax"), ParameterName("srid") };
                cmd.Parameters.Add(new NpgsqlParameter(names[0], envelope.XMin));
                cmd.Parameters.Add(new NpgsqlParameter(names[1], envelope.YMin));
                cmd.Parameters.Add(new NpgsqlParameter(names[2], envelope.XMax));
                cmd.Parameters.Add(new NpgsqlParameter(names[3], envelope.YMax));
                cmd.Parameters.Add(new NpgsqlParameter(names[4], dbFClass.SpatialReference.FactoryCode));
                return string.Format("{0} && ST_MakeEnvelope({1})", QuoteIdentifier(dbFClass.GeometryColumn), string.Join(",", names));
            }
            return null;
        }

        /// <summary>
        /// The geometry as WKB in its own spatial reference, or DBNull for no geometry.
        /// </summary>
        protected override object GetGeometry(IGeometry g)
        {
            if (g != null)
                return ShapeConversions.ConvertEsriGeometryToWkb(g, g.SpatialReference);
            return DBNull.Value;
        }

        /// <summary>
        /// The bytes of a hex string, or null when its length is odd.
        /// </summary>
        private static byte[] GetWkbBytes(string wkb)
        {
            if (wkb.Length % 2 != 0)
                return null;
            var bytes = new byte[wkb.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(wkb.Substring(i * 2, 2), 16);
            return bytes;
        }
        #endregion

        #region Editing
        /// <summary>
        /// Refreshes the table's statistics. VACUUM cannot run inside a transaction block, so
        /// inside a transaction only ANALYZE runs.
        /// </summary>
        private void VacuumTable(DbFeatureClass dbFClass)
        {
            using (var cmd = _dbConnection.CreateCommand())
            {
                if (_dbTransaction != null)
                    cmd.Transaction = _dbTransaction;

                cmd.CommandTimeout = Settings.Default.CommandTimeout;
                cmd.CommandText = (_dbTransaction == null ? "VACUUM ANALYZE " : "ANALYZE ") +
                                  QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fills dbParameters with the feature's geometry, key, editing columns, shape length and
        /// area and its editable attributes, and adds the parameters to the command. When a key is
        /// to be inserted and none is given, the feature's OID is the key and the attributes are
        /// named by field Name instead of AliasName.
        /// </summary>
        private void AddParametersToFeatureCommand(NpgsqlCommand command, DbParametersPgsql dbParameters, DbFeatureClass dbFClass, IFeature feature, bool insertPk, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEdeditedBy, bool insertLastEditedDate)
        {
            dbParameters.AddParameter(dbFClass.GeometryColumn, ShapeConversions.ConvertEsriGeometryToWkb(feature.Shape, dbFClass.SpatialReference));

            bool usePrimaryKeyName = insertPk && pkVal == null;
            if (usePrimaryKeyName && feature.HasOID)
                dbParameters.AddParameter(dbFClass.IdColumn, feature.OID);
            else if (pkVal != null)
                dbParameters.AddParameter(dbFClass.IdColumn, pkVal);

            if (insertLastEdeditedBy)
                dbParameters.AddParameter(Resources.LastEditedByColumn, UserName);
            if (insertLastEditedDate)
                dbParameters.AddParameter(Resources.LastEditedDateColumn, DateTime.Now);

            dbParameters.AddShapeLengthAreaParameters(dbFClass, feature, esriLengthField, esriAreaField);

            IFields fields = feature.Fields;
            for (int o = 0; o < fields.FieldCount; o++)
            {
                IField field = fields.get_Field(o);
                string fieldName = usePrimaryKeyName ? field.Name : field.AliasName;

                // Geometry, OID, the shape length and area fields, non-editable fields, fields
                // without a database type and columns already added are skipped.
                if (!string.IsNullOrEmpty(ConvertEsriToDbFieldType(field.Type, field.Length)) &&
                    field.Editable && field.Type != esriFieldType.esriFieldTypeGeometry &&
                    field.Type != esriFieldType.esriFieldTypeOID && !field.Name.Equals(esriLengthField) &&
                    !field.Name.Equals(esriAreaField) && !dbParameters.FieldList().Contains(FormatColumnName(fieldName, false)))
                {
                    dbParameters.AddParameter(fieldName, feature.get_Value(o));
                }
            }

            command.Parameters.AddRange(dbParameters.Parameters());
        }
        #endregion
    }
}

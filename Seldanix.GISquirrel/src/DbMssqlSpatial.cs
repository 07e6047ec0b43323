/*
 * Reads and maintains SQL Server geometry tables for ArcGIS feature classes: it finds the extent
 * of a table or view, creates tables with check constraints on geometry type, SRID and dimensions,
 * creates and rebuilds spatial indexes, and works out geometry type and SRID from constraints or
 * from the rows themselves. Extents come first from the bounding boxes stored with spatial
 * indexes, then from scanning the geometry column, and last from the spatial reference domain.
 * Database work goes through the inherited _dbConnection, and commands join _dbTransaction
 * whenever one is set. Before scanning a table to build a new spatial index, the code confirms the
 * table has a clustered primary key.
 */
using Seldanix.GISquirrel.Properties;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Microsoft.SqlServer.Types;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Specializes DbMssql for tables whose shapes are stored in the SQL Server geometry type. The
    /// connection, transaction, quoting helpers and _ciUS come from the base class.
    /// </summary>
    internal class DbMssqlSpatial : DbMssql
    {
        /// <summary>
        /// Name of the field whose parameter name GetParameterName is resolving. MatchDbParameter
        /// reads it as the Array.FindAll predicate, so the two must run in that order, and an
        /// overlapping call would overwrite it.
        /// </summary>
        protected string _paramName;
        /// <summary>
        /// Message of the last exception caught by either CreateSpatialIndex overload.
        /// CreateNewSpatialTable rethrows it when index creation returns false, and uses a generic
        /// message when it is empty.
        /// </summary>
        private string _errorMsg;
        /// <summary>
        /// Matches WHERE as a whole word in any case, such as 'where' in 'FROM t where x &gt; 0'
        /// but not 'WHEREAS'. Envelope tests a view's definition text with it to detect row
        /// filtering.
        /// </summary>
        private Regex _rxWhere = new Regex(@"\bWHERE\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal DbMssqlSpatial(ConnectionFile connectionFile) : base(connectionFile) { }

        /// <summary>
        /// SQL Server data type name of shape columns. TableGeometryType compares
        /// INFORMATION_SCHEMA.COLUMNS.DATA_TYPE against it to find the geometry column.
        /// </summary>
        protected override string GeometryFieldType
        {
            get
            {
                return "geometry";
            }
        }

        /// <summary>
        /// Returns the feature class extent in its spatial reference. For a table it reads the
        /// bounding box of a spatial index on the geometry column; without one it offers to build
        /// an index, which computes the extent as a side effect. For a view over one table with no
        /// WHERE in its definition it uses the index bounds of its spatial tables, otherwise it
        /// scans the view. An empty or degenerate result, a closed connection or a query failure
        /// ends in the spatial reference domain.
        /// </summary>
        internal override IEnvelope Envelope(DbFeatureClass dbFClass)
        {
            IEnvelope bbox = new EnvelopeClass();
            // The box carries the feature class spatial reference from the start, because
            // GetBoundingBoxOfIndexes requires one and projects each table's bounds into it.
            bbox.SpatialReference = dbFClass.SpatialReference;

            try
            {
                // With a closed connection nothing is queried, so bbox stays empty and the check
                // after this block substitutes the spatial reference domain.
                if (_dbConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        // Commands join the open transaction when there is one, so these catalog
                        // queries also see tables and indexes created earlier in that uncommitted
                        // transaction.
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }

                        if (dbFClass.DataSourceType == DbFeatureClass.DataSourceTypeEnum.Table)
                        {
                            // First, see if there is an indexes bounding box
                            cmd.CommandText = string.Format("SELECT sit.[bounding_box_xmin],sit.[bounding_box_ymin],sit.[bounding_box_xmax],sit.[bounding_box_ymax] FROM [sys].[spatial_index_tessellations] sit INNER JOIN [sys].[tables] t ON t.[object_id] = sit.[object_id] INNER JOIN [sys].[index_columns] ic ON ic.[index_id] = sit.[index_id] AND ic.[object_id] = sit.[object_id] INNER JOIN [sys].[all_columns] c ON c.[column_id] = ic.[column_id] AND c.[object_id] = ic.[object_id] WHERE OBJECT_SCHEMA_NAME(t.[object_id]) = {0} AND t.[name] = {1} AND c.[name] = {2}",
                                ParameterName("tableSchema"),
                                ParameterName("tableName"),
                                ParameterName("geometryColumn")
                            );
                            // Schema and table names are unquoted because the sys catalog views
                            // store bare names. The geometry column name is passed as it is.
                            cmd.Parameters.Add(new SqlParameter(ParameterName("tableSchema"), UnquoteIdentifier(dbFClass.DataSourceSchema)));
                            cmd.Parameters.Add(new SqlParameter(ParameterName("tableName"), UnquoteIdentifier(dbFClass.DataSource)));
                            cmd.Parameters.Add(new SqlParameter(ParameterName("geometryColumn"), dbFClass.GeometryColumn));

                            using (SqlDataReader rdr = cmd.ExecuteReader())
                            {
                                // The tessellation query returns no row when the column has no
                                // spatial index, and a NULL in the first column is handled the
                                // same way.
                                if (rdr.Read() && !(rdr[0] is DBNull))
                                {
                                    bbox.XMin = rdr.GetDouble(0);
                                    bbox.YMin = rdr.GetDouble(1);
                                    bbox.XMax = rdr.GetDouble(2);
                                    bbox.YMax = rdr.GetDouble(3);
                                    // The reader is closed in both branches before cmd is reused,
                                    // since a command cannot run another query while its reader is
                                    // still open.
                                    rdr.Close();
                                }
                                else
                                {
                                    rdr.Close();
                                    // This private overload clears cmd's parameters, asks the user
                                    // (showMsg defaults to true) and, on success, fills bbox with
                                    // the table extent and a spatial reference made from a sampled
                                    // SRID. If the user declines or it fails, bbox stays empty and
                                    // the domain check below applies.
                                    CreateSpatialIndex(cmd, dbFClass, ref bbox);
                                }
                            }
                        }
                        else if (dbFClass.DataSourceType == DbFeatureClass.DataSourceTypeEnum.View)
                        {
                            // A view over exactly one table with no WHERE in its text is treated
                            // as covering that table, so the table's spatial index bounds stand in
                            // for the view. Joins or filtered views are scanned directly with
                            // GetBoundingBoxOfRelation.
                            if (GetViewTables(dbFClass, cmd).Count() == 1 && !_rxWhere.IsMatch(GetViewDefinition(dbFClass.DataSourceSchema, dbFClass.DataSource)))
                            {
                                List<TableInfo> spatialTables = GetViewSpatialTables(dbFClass, cmd);
                                // GetBoundingBoxOfIndexes may itself offer to create indexes on
                                // tables that lack one, and it unions every table's bounds into
                                // bbox.
                                if (spatialTables != null && spatialTables.Any())
                                    GetBoundingBoxOfIndexes(ref bbox, spatialTables, cmd);
                                else
                                    GetBoundingBoxOfRelation(ref bbox, dbFClass, cmd);
                            }
                            else
                                GetBoundingBoxOfRelation(ref bbox, dbFClass, cmd);
                        }
                    }
                }

                // Example: if a scan finds only one point at (5, 7), XMin and XMax are both 5, the
                // XMin >= XMax test is true, and bbox becomes the domain.
                if (bbox.IsEmpty || bbox.XMin >= bbox.XMax || bbox.YMin >= bbox.YMax)
                {
                    // if the extent check failed, just use the spatial reference bounds
                    GetBoundingBoxOfSpatialReference(ref bbox, dbFClass.SpatialReference);
                }

                return bbox;
            }
            catch
            {
                // Query failures return the spatial reference domain instead of propagating the
                // exception.
                if (dbFClass != null)
                {
                    GetBoundingBoxOfSpatialReference(ref bbox, dbFClass.SpatialReference);
                    return bbox;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates an empty table for a layer's features, with its primary key, column defaults and
        /// check constraints fixing the geometry type, the SRID and two-dimensional shapes,
        /// optionally followed by a spatial index bounded by the layer's projected extent.
        /// Everything runs in one transaction: a serializable one begun here when none is active,
        /// then committed or rolled back here, or else the caller's open transaction, which the
        /// caller must finish. Any failure is rethrown after the rollback.
        /// </summary>
        internal override void CreateNewSpatialTable(DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool createSpatialIndex, bool showMsg = true)
        {
            // Without an open connection the method returns silently and creates nothing.
            if (_dbConnection == null || _dbConnection.State != ConnectionState.Open) { return; }

            try
            {
                IFeatureClass fc = geoFeatureLayer.FeatureClass;
                IFields fields = ((ITable)geoFeatureLayer).Fields;
                IEnvelope bbox = ((IGeoDataset)geoFeatureLayer).Extent;
                // Project changes bbox in place into the target spatial reference, so the index
                // bounding box below is in the table's coordinates.
                bbox.Project(dbFClass.SpatialReference);
                var defaultCmds = new List<string>();
                // Remembers whether this call owns the transaction; only then does it commit or
                // roll back, so a caller's wider transaction is left for the caller to end.
                bool closeTransaction = (_dbTransaction == null);
                // Called before any SQL is built because it may rename dbFClass.IdColumn and
                // dbFClass.GeometryColumn to avoid clashing with layer fields, and every later
                // statement reads those properties. defaultCmds collects the column default
                // statements that can only run once the table exists.
                List<string> createSql = GetListOfDbCreateTableFields(_connectionFile, dbFClass, fields, ref defaultCmds);

                if (closeTransaction)
                {
                    _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);
                }

                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    cmd.Transaction = _dbTransaction;
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;

                    try
                    {
                        cmd.CommandText = string.Format("CREATE TABLE {0} ({1})",
                            QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true),
                            string.Join(",", createSql.ToArray()));
                        cmd.ExecuteNonQuery();

                        // The key is added by a separate ALTER TABLE. SQL Server makes a primary
                        // key clustered by default when no clustered index exists yet, and the
                        // spatial index code later requires such a clustered key.
                        cmd.CommandText = string.Format("ALTER TABLE {0} ADD PRIMARY KEY ({1})",
                            QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true),
                            QuoteIdentifier(dbFClass.IdColumn));
                        cmd.ExecuteNonQuery();

                        // Each default statement alters a column of the new table, which is why
                        // they run after CREATE TABLE and the key.
                        foreach (string defaultCmd in defaultCmds)
                        {
                            cmd.CommandText = defaultCmd;
                            cmd.ExecuteNonQuery();
                        }

                        string unquotedTableName = UnquoteIdentifier(dbFClass.DataSource);
                        string unquotedSchemaName = UnquoteIdentifier(dbFClass.DataSourceSchema);
                        // Shared prefix of the three constraint statements. QuotePrefix opens the
                        // constraint name and each suffix closes it with QuoteSuffix. For schema
                        // dbo, table Roads and geometry column Shape, the type constraint is
                        // therefore named CK_dbo_Roads_enforce_geotype_Shape between the quote
                        // characters.
                        string stcheckname = string.Format("ALTER TABLE {0} WITH CHECK ADD CONSTRAINT {1}CK_{2}_{3}_enforce_",
                            QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true),
                            QuotePrefix,
                            unquotedSchemaName,
                            unquotedTableName
                        );
                        string stcheckconstraint = string.Empty;

                        // Polylines and polygons use LIKE so that both single and Multi variants
                        // pass, for example 'LineString' and 'MultiLineString'; points and
                        // multipoints must match exactly. Other geometry types get no type
                        // constraint. TableGeometryType later reads these checks back to recover
                        // the type.
                        switch (dbFClass.GeometryType)
                        {
                            case ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPoint:
                                stcheckconstraint = string.Format("geotype_{0}{1} CHECK ({2}.STGeometryType()='Point'",
                                    dbFClass.GeometryColumn, QuoteSuffix, QuoteIdentifier(dbFClass.GeometryColumn));
                                break;
                            case ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryMultipoint:
                                stcheckconstraint = string.Format("geotype_{0}{1} CHECK ({2}.STGeometryType()='MultiPoint'",
                                    dbFClass.GeometryColumn, QuoteSuffix, QuoteIdentifier(dbFClass.GeometryColumn));
                                break;
                            case ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolyline:
                                stcheckconstraint = string.Format("geotype_{0}{1} CHECK ({2}.STGeometryType() LIKE '%LineString'",
                                    dbFClass.GeometryColumn, QuoteSuffix, QuoteIdentifier(dbFClass.GeometryColumn));
                                break;
                            case ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolygon:
                                stcheckconstraint = string.Format("geotype_{0}{1} CHECK ({2}.STGeometryType() LIKE '%Polygon'",
                                    dbFClass.GeometryColumn, QuoteSuffix, QuoteIdentifier(dbFClass.GeometryColumn));
                                break;
                        }

                        if (!string.IsNullOrEmpty(stcheckconstraint))
                        {
                            cmd.CommandText = string.Concat(stcheckname, stcheckconstraint, ")");
                            cmd.ExecuteNonQuery();
                        }

                        // Pins every stored shape to the feature class SRID, the FactoryCode of
                        // its spatial reference. TableSrid later parses the number back out of
                        // this constraint's stored text.
                        stcheckconstraint = string.Format("srid_{0}{1} CHECK ({2}.STSrid={3}",
                            UnquoteIdentifier(dbFClass.GeometryColumn),
                            QuoteSuffix,
                            QuoteIdentifier(dbFClass.GeometryColumn),
                            dbFClass.SpatialReference.FactoryCode
                        );

                        cmd.CommandText = string.Concat(stcheckname, stcheckconstraint, ")");
                        cmd.ExecuteNonQuery();

                        var field = fields.get_Field(fields.FindField(fc.ShapeFieldName));
                        var geomDef = field.GeometryDef;

                        // Requires the first point of the first part to have no Z and no M value,
                        // which keeps stored shapes two-dimensional; a NULL shape still passes.
                        stcheckconstraint = string.Format("dims_{0}{1} CHECK ({2}.STGeometryN(1).STPointN(1).Z IS ",
                            dbFClass.GeometryColumn,
                            QuoteSuffix,
                            QuoteIdentifier(dbFClass.GeometryColumn)
                        );

                        stcheckconstraint += "NULL";
                        stcheckconstraint += string.Format(" AND {0}.STGeometryN(1).STPointN(1).M IS ", QuoteIdentifier(dbFClass.GeometryColumn));
                        stcheckconstraint += "NULL";

                        cmd.CommandText = string.Concat(stcheckname, stcheckconstraint, ")");
                        cmd.ExecuteNonQuery();

                        // With a non-empty layer extent, CreateSpatialIndex skips both the table
                        // scan and the clustered key check and builds the index straight from
                        // bbox. When it returns false, its stored error message becomes the
                        // exception that triggers the rollback below.
                        if (createSpatialIndex)
                        {
                            if (!CreateSpatialIndex(dbFClass, ref bbox, showMsg))
                            {
                                if (string.IsNullOrEmpty(_errorMsg))
                                    throw new Exception("Failed to create spatial index.");
                                else
                                    throw new Exception(_errorMsg);
                            }
                        }

                        if (closeTransaction)
                        {
                            // Clearing _dbTransaction after the commit tells the other methods
                            // that no transaction is active any more.
                            _dbTransaction.Commit();
                            _dbTransaction = null;
                        }
                    }
                    catch
                    {
                        // When this call owns the transaction, the rollback removes the table and
                        // everything added to it; otherwise the caller's transaction is left as it
                        // is for the caller to handle.
                        if (closeTransaction)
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
        /// Builds a spatial index named geom_sidx over the geometry column, bounded by envelope. An
        /// empty envelope is first replaced by the table extent from a full scan, but only for a
        /// table with a clustered primary key and, when showMsg is true, only after the user
        /// agrees. Returns false when the user declines, the key is absent, the scan returns no
        /// row, or any exception occurs; in the last case the message is left in _errorMsg.
        /// </summary>
        internal override bool CreateSpatialIndex(DbFeatureClass dbFClass, ref IEnvelope envelope, bool showMsg = true)
        {
            try
            {
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }

                    if (envelope.IsEmpty)
                    {
                        if (!HasClusteredPrimaryKey(dbFClass) ||
                            (showMsg && MessageBox.Show(string.Format("Feature class {0} does not appear to have a spatial index.\n", dbFClass.Name) +
                                "Would you like to create one now (this may take some time if there are a lot of features)?",
                                Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes) == MessageBoxResult.No))
                        {
                            return false;
                        }

                        string envelopePointPrefix = QuoteIdentifier(dbFClass.GeometryColumn) + ".STEnvelope().STPointN(";
                        // envelopePointPrefix ends in "STPointN(", so {0}1) and {0}3) become STPointN(1) and
                        // STPointN(3), the lower-left and upper-right corners of each envelope.
                        cmd.CommandText = string.Format("SELECT MIN({0}1).STX),MIN({0}1).STY),MAX({0}3).STX),MAX({0}3).STY) FROM {1}",
                            envelopePointPrefix,
                            QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)
                        );

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                envelope = new EnvelopeClass();
                                envelope.SpatialReference = dbFClass.SpatialReference;
                                // A table without shapes gives NULLs; the spatial reference
                                // domain, the extent of last resort, then bounds the index.
                                if (reader.IsDBNull(0))
                                    GetBoundingBoxOfSpatialReference(ref envelope, dbFClass.SpatialReference);
                                else
                                    envelope.PutCoords(reader.GetDouble(0), reader.GetDouble(1), reader.GetDouble(2), reader.GetDouble(3));
                                reader.Close();
                            }
                            else
                            {
                                reader.Close();
                                return false;
                            }
                        }
                    }

                    // Small boxes are widened. Example: an envelope of 0.2 by 0.2 has area 0.04,
                    // so it grows by 0.5 on each side to 1.2 by 1.2.
                    if (((IArea)envelope).Area < 1.0)
                    {
                        envelope.Expand(0.5, 0.5, false);
                    }

                    // Coordinates are formatted with "G" and _ciUS rather than the user's culture,
                    // so the numbers do not depend on local settings. GRIDS=(HIGH,HIGH,HIGH,HIGH)
                    // and CELLS_PER_OBJECT=16 are the settings used everywhere this class builds
                    // an index.
                    cmd.CommandText = string.Format("CREATE SPATIAL INDEX geom_sidx ON {0} ({1})" +
                        " WITH (BOUNDING_BOX=(xmin={2},ymin={3},xmax={4},ymax={5})," +
                        "GRIDS=(HIGH,HIGH,HIGH,HIGH),CELLS_PER_OBJECT=16)",
                        QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true),
                        QuoteIdentifier(dbFClass.GeometryColumn),
                        envelope.XMin.ToString("G", _ciUS),
                        envelope.YMin.ToString("G", _ciUS),
                        envelope.XMax.ToString("G", _ciUS),
                        envelope.YMax.ToString("G", _ciUS)
                    );
                    cmd.Connection = _dbConnection;
                    // Index creation may read every row, so it gets 1800 seconds instead of the
                    // configured CommandTimeout.
                    cmd.CommandTimeout = 1800;
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception err)
            {
                _errorMsg = err.Message;
            }
            return false;
        }

        /// <summary>
        /// Builds the SELECT column list for reading features, one entry per kept position of
        /// fieldMap. The id column is selected under dbFClass.IdColumn, the geometry is turned into
        /// well-known binary by STAsBinary but keeps its column name through AS, and other fields
        /// are selected by alias name. Example: fieldMap {0, -1, 2} with id ordinal 0 and geometry
        /// ordinal 2 gives the quoted id column, nothing for position 1, and the geometry column as
        /// col.STAsBinary() AS col.
        /// </summary>
        internal override List<string> BuildSelectList(Array fieldMap, IFields fields, DbFeatureClass dbFClass, int idColumnOrdinal, int geomColumnOrdinal, string esriShapeLengthField, string esriShapeAreaField)
        {
            var colList = new List<string>();
            for (int i = 0; i < Convert.ToInt32(fieldMap.GetLongLength(0)); i++)
            {
                IField field = fields.get_Field(i);
                if (fieldMap.Length == 2 || !(fieldMap.GetValue(i).Equals(-1)))
                {   // fieldMap.Length == 2 means the field order and inclusion unchanged
                    if (i == idColumnOrdinal)
                    {
                        colList.Add(QuoteIdentifier(dbFClass.IdColumn));
                    }
                    else if (i == geomColumnOrdinal)
                    {
                        colList.Add(string.Concat(QuoteIdentifier(dbFClass.GeometryColumn), ".STAsBinary() AS ", QuoteIdentifier(dbFClass.GeometryColumn)));
                    }
                    // just a regular field
                    else
                    {
                        colList.Add(QuoteIdentifier(field.AliasName));
                    }
                }
            }
            return colList;
        }

        /// <summary>
        /// Checks whether edits have moved a feature class extent far enough from its spatial index
        /// bounding box and, if so and the user agrees (or showMsg is false), recreates each
        /// affected index with DROP_EXISTING over the new extent. newFeaturesBbox is the extent of
        /// the edited features, or null to measure the whole relation. Returns true only once the
        /// rebuild loop has run; a closed connection, unchanged extents and a declined prompt give
        /// false.
        /// </summary>
        internal override bool RebuildSpatialIndexAfterEditing(DbFeatureClass dbFClass, IEnvelope newFeaturesBbox, bool showMsg = true)
        {
            if (dbFClass != null && _dbConnection != null &&
                _dbConnection.State == ConnectionState.Open)
            {
                IEnvelope oldBounds = new EnvelopeClass() { SpatialReference = dbFClass.SpatialReference };
                // Threshold passed to EditingUtilities.ExtentsChanged, which decides whether the
                // extent differs enough to propose a rebuild.
                float minChangeFraction = 0.15f;

                List<KeyValuePair<TableInfo, IEnvelope>> updatedSpatialIndex = null;

                switch (dbFClass.DataSourceType)
                {
                    case DbFeatureClass.DataSourceTypeEnum.Table:
                        // SQL Server allows a spatial index only on a table with a clustered
                        // primary key, so other tables are left alone.
                        if (HasClusteredPrimaryKey(dbFClass))
                        {
                            TableInfo sti = new TableInfo()
                            {
                                TableCatalog = dbFClass.Catalog,
                                TableSchema = dbFClass.DataSourceSchema,
                                TableName = dbFClass.DataSource,
                                GeometryColumnName = dbFClass.GeometryColumn
                            };

                            using (SqlCommand cmd = _dbConnection.CreateCommand())
                            {
                                // GetBoundingBoxOfIndex also stores the index name in
                                // sti.SpatialIndex, which the DROP_EXISTING statement below needs.
                                // A table without a spatial index returns false here and is
                                // skipped.
                                if (GetBoundingBoxOfIndex(ref oldBounds, sti, cmd))
                                {
                                    // Edits wholly inside the old bounds may have shrunk the data,
                                    // so the true extent is scanned again into newFeaturesBbox,
                                    // overwriting the caller's envelope in place. Edits that reach
                                    // outside can only grow it, so a union with the old bounds is
                                    // enough. Example: old bounds 0 to 100 and new features 10 to
                                    // 20 on both axes cause the scan, while new features at 90 to
                                    // 120 give a union of 0 to 120.
                                    if (newFeaturesBbox == null || newFeaturesBbox.XMin > oldBounds.XMin &&
                                        newFeaturesBbox.YMin > oldBounds.YMin && newFeaturesBbox.XMax < oldBounds.XMax &&
                                        newFeaturesBbox.YMax < oldBounds.YMax)
                                        GetBoundingBoxOfRelation(ref newFeaturesBbox, dbFClass, cmd);
                                    else
                                        newFeaturesBbox.Union(oldBounds);

                                    // A table yields a single pair, whose envelope is the new
                                    // extent that becomes the index bounding box.
                                    if (EditingUtilities.ExtentsChanged(oldBounds, newFeaturesBbox, minChangeFraction))
                                        updatedSpatialIndex = new List<KeyValuePair<TableInfo, IEnvelope>>() { new KeyValuePair<TableInfo, IEnvelope>(sti, newFeaturesBbox) };
                                }
                            }
                        }

                        break;
                    case DbFeatureClass.DataSourceTypeEnum.View:
                        using (SqlCommand cmd = _dbConnection.CreateCommand())
                        {
                            // Each spatial table under the view is checked separately against the
                            // view-wide extent of the new features.
                            List<TableInfo> spatialTables = GetViewSpatialTables(dbFClass, cmd);
                            if (spatialTables != null)
                            {
                                if (newFeaturesBbox == null)
                                {
                                    GetBoundingBoxOfRelation(ref newFeaturesBbox, dbFClass, cmd);
                                }

                                // The Where and Select lambdas share oldBounds. LINQ runs Where
                                // and then Select on one element before fetching the next, and
                                // ToList drives the whole chain here, so each pair receives the
                                // bounds that were just read for its own table.
                                updatedSpatialIndex = spatialTables
                                    .Where(sti =>
                                    {
                                        oldBounds = new EnvelopeClass() { SpatialReference = dbFClass.SpatialReference };
                                        if (HasClusteredPrimaryKey(sti) && GetBoundingBoxOfIndex(ref oldBounds, sti, cmd))
                                        {
                                            // When the table's index bounds already contain the
                                            // new features, newFeaturesBbox is set to those bounds
                                            // before the comparison. This also changes the shared
                                            // newFeaturesBbox seen by the tables that follow.
                                            if (((IRelationalOperator)oldBounds).Contains(newFeaturesBbox))
                                                newFeaturesBbox.PutCoords(oldBounds.XMin, oldBounds.YMin, oldBounds.XMax, oldBounds.YMax);

                                            return EditingUtilities.ExtentsChanged(oldBounds, newFeaturesBbox, minChangeFraction);
                                        }
                                        return false;
                                    })
                                    .Select(sti => new KeyValuePair<TableInfo, IEnvelope>(sti, oldBounds))
                                    .ToList();
                            }
                        }
                        break;
                }

                if (updatedSpatialIndex != null && updatedSpatialIndex.Any())
                {
                    // With showMsg false the rebuild goes ahead without asking.
                    if (!showMsg ||
                        MessageBox.Show(string.Format("The extent of feature class {0} has changed significantly.\n" +
                            "Would you like to rebuild the spatial index to match the new extent?\n" +
                            "(This may take some time now if there are a lot of features, but will enhance the feature class's future performance.)",
                            dbFClass.Name),
                            Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            using (SqlCommand cmd = _dbConnection.CreateCommand())
                            {
                                if (_dbTransaction != null)
                                {
                                    cmd.Transaction = _dbTransaction;
                                }

                                // A rebuild may read every row, hence the 1800-second timeout.
                                cmd.CommandTimeout = 1800;

                                foreach (var tableToUpdate in updatedSpatialIndex)
                                {
                                    // A SqlException on one table is swallowed so the remaining
                                    // tables are still processed, and the method still returns
                                    // true afterwards.
                                    try
                                    {
                                        tableToUpdate.Value.Union(newFeaturesBbox);
                                        // The stored index bounds of a view's table are first grown
                                        // to cover the new features; a table's entry already holds
                                        // its new extent. An extent smaller than one square unit is
                                        // then padded by 0.5 on each side, exactly as at creation.
                                        if (((IArea)tableToUpdate.Value).Area < 1.0)
                                        {
                                            tableToUpdate.Value.Expand(0.5, 0.5, false);
                                        }

                                        // DROP_EXISTING=ON replaces the index named by
                                        // GetBoundingBoxOfIndex in one statement and keeps its
                                        // name.
                                        cmd.CommandText = string.Format("CREATE SPATIAL INDEX {0} ON {1} ({2}) " +
                                            "WITH (BOUNDING_BOX=(xmin={3},ymin={4},xmax={5},ymax={6})," +
                                            "GRIDS=(HIGH,HIGH,HIGH,HIGH),CELLS_PER_OBJECT=16,DROP_EXISTING=ON)",
                                            QuoteIdentifier(tableToUpdate.Key.SpatialIndex),
                                            QualifyTableName(tableToUpdate.Key.TableSchema, tableToUpdate.Key.TableName, true),
                                            QuoteIdentifier(tableToUpdate.Key.GeometryColumnName),
                                            tableToUpdate.Value.XMin.ToString("G", _ciUS),
                                            tableToUpdate.Value.YMin.ToString("G", _ciUS),
                                            tableToUpdate.Value.XMax.ToString("G", _ciUS),
                                            tableToUpdate.Value.YMax.ToString("G", _ciUS)
                                        );
                                        cmd.ExecuteNonQuery();
                                    }
                                    catch (SqlException) { }
                                }
                            }
                            return true;
                        }
                        catch
                        {
                            throw;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns an open reader with one row for each distinct STGeometryType value and its row
        /// count, for example Point with 120 and MultiPoint with 3; rows with a NULL shape form one
        /// group with a NULL type. Null is returned when the connection is not open, and the caller
        /// must close the reader it gets.
        /// </summary>
        internal override IDataReader FeatureCountByGeometryType(DbFeatureClass dbFClass)
        {
            IDataReader dr = null;
            try
            {
                if (_dbConnection != null && _dbConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }

                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        cmd.CommandText = string.Format("SELECT {0}.STGeometryType() AS STGeometryType,COUNT(*) AS count FROM {1} GROUP BY {0}.STGeometryType()",
                            QuoteIdentifier(dbFClass.GeometryColumn),
                            QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)
                        );

                        dr = cmd.ExecuteReader();
                    }
                }

                return dr;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Works like FeatureCountByGeometryType but groups by STSrid, so a table whose shapes mix
        /// SRIDs returns several rows.
        /// </summary>
        internal override IDataReader FeatureCountBySrid(DbFeatureClass dbFClass)
        {
            IDataReader dr = null;
            try
            {
                if (_dbConnection != null && _dbConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }
                        cmd.CommandTimeout = Settings.Default.CommandTimeout;
                        cmd.CommandText = string.Format("SELECT {0}.STSrid AS STSrid,COUNT(*) AS count FROM {1} GROUP BY {0}.STSrid",
                            QuoteIdentifier(dbFClass.GeometryColumn),
                            QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)
                        );

                        dr = cmd.ExecuteReader();
                    }
                }

                return dr;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Works out the geometry type of a table's geometry column, and fills in geometryColumn
        /// when it is empty. A type check constraint decides first; with none, or when the
        /// constraint maps to Mixed, the rows are inspected through RowSetGeometryType unless
        /// fromConstraintOnly is set. Any exception yields esriGeometryNull, the same value as a
        /// table with no geometry column.
        /// </summary>
        internal override esriGeometryType TableGeometryType(string tableName, ref string geometryColumn, string tableSchema = null, bool fromConstraintOnly = false)
        {
            // A connection found not open is opened below and closed again in finally.
            ConnectionState priorState = _dbConnection.State;
            try
            {
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    {
                        _dbConnection.Open();
                    }

                    tableName = UnquoteIdentifier(tableName);
                    // An empty schema stands for the user's default schema.
                    if (string.IsNullOrEmpty(tableSchema)) { tableSchema = UserDefaultSchema; }
                    else { tableSchema = UnquoteIdentifier(tableSchema); }

                    if (string.IsNullOrEmpty(geometryColumn))
                    {
                        // The lowest ORDINAL_POSITION wins, so a table with several geometry
                        // columns reports the first one declared.
                        cmd.CommandText = "SELECT TOP 1 t1.[COLUMN_NAME] FROM [INFORMATION_SCHEMA].[COLUMNS] t1 WHERE t1.[TABLE_SCHEMA] = @tableSchema AND t1.[TABLE_NAME] = @tableName AND t1.[DATA_TYPE] = @geomType ORDER BY t1.[ORDINAL_POSITION]";
                        cmd.Parameters.AddWithValue("@tableSchema", tableSchema);
                        cmd.Parameters.AddWithValue("@tableName", tableName);
                        cmd.Parameters.AddWithValue("@geomType", GeometryFieldType);

                        var val = cmd.ExecuteScalar();
                        // The parameters are cleared so the next query can add @tableSchema and
                        // @tableName again without duplicates.
                        cmd.Parameters.Clear();
                        if (val != null)
                        {
                            geometryColumn = val.ToString();
                        }
                        else
                        {
                            // A table with no geometry column returns esriGeometryNull and leaves
                            // geometryColumn empty.
                            return esriGeometryType.esriGeometryNull;
                        }
                    }
                    else
                    {
                        geometryColumn = UnquoteIdentifier(geometryColumn);
                    }
                    //test if the geometry constraint contains type
                    cmd.CommandText = "SELECT CASE WHEN t1.[CHECK_CLAUSE] = '([' + @columnName + '].[STGeometryType]()=''Point'')' THEN 'Point' WHEN t1.[CHECK_CLAUSE] = '([' + @columnName + '].[STGeometryType]() = ''MultiPoint'')' THEN 'MultiPoint' WHEN t1.[CHECK_CLAUSE] = '([' + @columnName + '].[STGeometryType]() like ''%LineString'')' OR t1.[CHECK_CLAUSE] = '([' + @columnName + '].[STGeometryType]() = ''LineString'')' OR t1.[CHECK_CLAUSE] = '([' + @columnName + '].[STGeometryType]() = ''MultiLineString'')' THEN 'Polyline' WHEN t1.[CHECK_CLAUSE] = '([' + @columnName + '].[STGeometryType]() like ''%Polygon'')' OR t1.[CHECK_CLAUSE] = '([' + @columnName + '].[STGeometryType]() = ''Polygon'')' OR t1.[CHECK_CLAUSE] = '([' + @columnName + '].[STGeometryType]() = ''MultiPolygon'')' THEN 'Polygon' ELSE 'Mixed' END AS geometryType FROM [INFORMATION_SCHEMA].[CHECK_CONSTRAINTS] t1 INNER JOIN [INFORMATION_SCHEMA].[CONSTRAINT_TABLE_USAGE] t2 ON t1.[CONSTRAINT_SCHEMA] = t2.[CONSTRAINT_SCHEMA] AND t1.[CONSTRAINT_NAME] = t2.[CONSTRAINT_NAME] INNER JOIN [INFORMATION_SCHEMA].[CONSTRAINT_COLUMN_USAGE] t3 ON t2.[TABLE_SCHEMA] = t3.[TABLE_SCHEMA] AND t2.[TABLE_NAME] = t3.[TABLE_NAME] AND t1.[CONSTRAINT_SCHEMA] = t3.[CONSTRAINT_SCHEMA] AND t1.[CONSTRAINT_NAME] = t3.[CONSTRAINT_NAME] WHERE t2.[TABLE_SCHEMA] = @tableSchema AND t2.[TABLE_NAME] = @tableName AND t3.[COLUMN_NAME] = @columnName AND PATINDEX('%[[]' + @columnName + '].[[]STGeometryType]()%', t1.[CHECK_CLAUSE]) <> 0";
                    cmd.Parameters.AddWithValue("@tableSchema", tableSchema);
                    cmd.Parameters.AddWithValue("@tableName", tableName);
                    cmd.Parameters.AddWithValue("@columnName", geometryColumn);
                    var rdr = cmd.ExecuteReader();
                    int rowCount = 0;
                    string type = null;
                    // The condition reads only the first row into type, and a second row stops the
                    // loop with rowCount at 2, so rowCount ends as 0, 1 or 2. 0 means no type constraint
                    // was found, 1 means exactly one, and 2 means several.
                    while (rdr.Read() && rowCount++ == 0)
                    {
                        type = rdr.GetString(0);
                    }
                    if (rdr != null && !rdr.IsClosed)
                    {
                        rdr.Close();
                    }
                    // no constraint found, so check for geometries
                    if (rowCount == 0 || type == "Mixed")
                    {
                        // find the type from the geometries - if fromConstraintOnly just return unknown.
                        return fromConstraintOnly ? esriGeometryType.esriGeometryAny : RowSetGeometryType(string.Format("SELECT {0} FROM {1}.{2}", QuoteIdentifier(geometryColumn), QuoteIdentifier(tableSchema), QuoteIdentifier(tableName)), ref geometryColumn);
                    }

                    // With two or more constraint rows, the type read from the first row is the
                    // one returned.
                    return GeometryTypeConverter.geometryTypeStringToEsriGeometryType(type);
                }
            }
            catch
            {
                return esriGeometryType.esriGeometryNull;
            }
            finally
            {
                if (priorState != ConnectionState.Open)
                {
                    _dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Works out the geometry type of any query's result by wrapping sql in a CTE and listing
        /// the distinct types of non-null shapes. It has no catch, so unlike TableGeometryType it
        /// lets query errors reach the caller. sql must be valid as a CTE body, which rules out a
        /// trailing semicolon and, without TOP, an ORDER BY.
        /// </summary>
        internal override esriGeometryType RowSetGeometryType(string sql, ref string geometryColumn)
        {
            ConnectionState priorState = _dbConnection.State;
            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                {
                    _dbConnection.Open();
                }

                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    cmd.CommandText = sql;
                    // FillSchema reads only column metadata, so no rows are fetched while looking
                    // for the first column whose .NET type is SqlGeometry.
                    if (string.IsNullOrEmpty(geometryColumn))
                    {
                        using (SqlDataAdapter adap = new SqlDataAdapter(cmd))
                        {
                            DataTable dt = new DataTable();
                            adap.FillSchema(dt, SchemaType.Source);
                            DataColumn col = (from DataColumn c in dt.Columns
                                              where c.DataType == typeof(SqlGeometry)
                                              select c).FirstOrDefault();
                            if (col != null)
                            {
                                geometryColumn = col.ColumnName;
                            }
                        }
                    }
                    else
                    {
                        geometryColumn = UnquoteIdentifier(geometryColumn);
                    }

                    if (!string.IsNullOrEmpty(geometryColumn))
                    {
                        // LineString and MultiLineString fold into Polyline, and Polygon and
                        // MultiPolygon into Polygon, before the outer DISTINCT, so lines of both
                        // kinds give one row. Point and MultiPoint stay separate, so a result
                        // holding both yields two rows and esriGeometryAny.
                        cmd.CommandText = string.Format("WITH cte AS ({0})," +
                            "cte1 AS (SELECT DISTINCT {1}.STGeometryType() AS geometryType FROM cte WHERE {1} IS NOT NULL)" +
                            " SELECT DISTINCT CASE WHEN geometryType LIKE N'%LineString' THEN N'Polyline' WHEN " +
                            "geometryType LIKE N'%Polygon' THEN N'Polygon' ELSE geometryType END AS geometryType FROM cte1",
                            sql,
                            QuoteIdentifier(geometryColumn)
                        );
                        var rdr = cmd.ExecuteReader();

                        int rowCount = 0;
                        string type = null;
                        // The loop keeps only the first row and stops on the second with rowCount at
                        // 2. The switch below then tells apart no geometries (0), a single type
                        // (1) and mixed types (2).
                        while (rdr.Read() && rowCount++ == 0)
                        {
                            type = rdr.GetString(0);
                        }
                        if (rdr != null && !rdr.IsClosed)
                        {
                            rdr.Close();
                        }

                        switch (rowCount)
                        {
                            case 0:
                                return esriGeometryType.esriGeometryNull;
                            case 1:
                                return GeometryTypeConverter.geometryTypeStringToEsriGeometryType(type);
                            default:
                                return esriGeometryType.esriGeometryAny;
                        }
                    }

                    return esriGeometryType.esriGeometryNull;
                }
            }
            finally
            {
                // Only a connection that was fully closed beforehand is closed here; an already
                // open one stays open for the caller.
                if (priorState == ConnectionState.Closed)
                {
                    _dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Finds the SRID of a table's geometry column: first from a check constraint on STSrid,
        /// then, unless fromConstraintOnly is set, from the distinct SRIDs of the stored shapes.
        /// geometryColumn is filled in when empty. Returns null when there is no geometry column,
        /// no single SRID, or any exception.
        /// </summary>
        internal override int? TableSrid(string tableName, ref string geometryColumn, string tableSchema = null, bool fromConstraintOnly = false)
        {
            ConnectionState priorState = _dbConnection.State;
            try
            {
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                    {
                        _dbConnection.Open();
                    }

                    tableName = UnquoteIdentifier(tableName);
                    if (string.IsNullOrEmpty(tableSchema)) { tableSchema = UserDefaultSchema; }
                    else { tableSchema = UnquoteIdentifier(tableSchema); }

                    if (string.IsNullOrEmpty(geometryColumn))
                    {
                        // This lookup names the 'geometry' type directly instead of using
                        // GeometryFieldType as TableGeometryType does.
                        cmd.CommandText = "SELECT TOP 1 t1.[COLUMN_NAME] FROM [INFORMATION_SCHEMA].[COLUMNS] t1 WHERE t1.[TABLE_SCHEMA] = @tableSchema AND t1.[TABLE_NAME] = @tableName AND t1.[DATA_TYPE] = 'geometry' ORDER BY t1.[ORDINAL_POSITION]";
                        cmd.Parameters.AddWithValue("@tableSchema", tableSchema);
                        cmd.Parameters.AddWithValue("@tableName", tableName);

                        var val = cmd.ExecuteScalar();
                        cmd.Parameters.Clear();
                        if (val != null)
                        {
                            geometryColumn = val.ToString();
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        geometryColumn = UnquoteIdentifier(geometryColumn);
                    }
                    //test if a constraint fixes the srid
                    cmd.CommandText = "SELECT CAST(SUBSTRING(t1.[CHECK_CLAUSE],PATINDEX('%=(%',t1.[CHECK_CLAUSE])+2,PATINDEX('%))%',t1.[CHECK_CLAUSE])-PATINDEX('%=(%',t1.[CHECK_CLAUSE])-2) AS int) AS srid FROM [INFORMATION_SCHEMA].[CHECK_CONSTRAINTS] t1 INNER JOIN [INFORMATION_SCHEMA].[CONSTRAINT_TABLE_USAGE] t2 ON t1.[CONSTRAINT_SCHEMA] = t2.[CONSTRAINT_SCHEMA] AND t1.[CONSTRAINT_NAME] = t2.[CONSTRAINT_NAME] INNER JOIN [INFORMATION_SCHEMA].[CONSTRAINT_COLUMN_USAGE] t3 ON t2.[TABLE_SCHEMA] = t3.[TABLE_SCHEMA] AND t2.[TABLE_NAME] = t3.[TABLE_NAME] AND t1.[CONSTRAINT_SCHEMA] = t3.[CONSTRAINT_SCHEMA] AND t1.[CONSTRAINT_NAME] = t3.[CONSTRAINT_NAME] WHERE t2.[TABLE_SCHEMA] = @tableSchema AND t2.[TABLE_NAME] = @tableName AND t3.[COLUMN_NAME] = @columnName AND PATINDEX('%[[]' + @columnName + '].[[]STSrid]%', t1.[CHECK_CLAUSE]) <> 0";
                    cmd.Parameters.AddWithValue("@tableSchema", tableSchema);
                    cmd.Parameters.AddWithValue("@tableName", tableName);
                    cmd.Parameters.AddWithValue("@columnName", geometryColumn);
                    var rdr = cmd.ExecuteReader();
                    int rowCount = 0;
                    int? srid = null;
                    // Only the first constraint row is kept; a second row ends the loop.
                    while (rdr.Read() && rowCount++ == 0)
                    {
                        srid = rdr.GetInt32(0);
                    }
                    if (rdr != null && !rdr.IsClosed)
                    {
                        rdr.Close();
                    }
                    // no usable constraint found, so check the geometries
                    if (rowCount == 0 || !srid.HasValue || srid.Value <= 0)
                    {
                        // A zero or negative SRID counts as no constraint, so the shapes are
                        // consulted instead, unless fromConstraintOnly is set.
                        return fromConstraintOnly ? null : RowSetSrid(string.Format("SELECT {0} FROM {1}.{2}", QuoteIdentifier(geometryColumn), QuoteIdentifier(tableSchema), QuoteIdentifier(tableName)), ref geometryColumn);
                    }

                    return srid;
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                if (priorState != ConnectionState.Open)
                {
                    _dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Returns the single SRID shared by all non-null shapes in the result of sql, or null when
        /// there are no shapes or several SRIDs. The geometry column is found from the result
        /// schema when geometryColumn is empty, as in RowSetGeometryType, and errors reach the
        /// caller.
        /// </summary>
        internal override int? RowSetSrid(string sql, ref string geometryColumn)
        {
            ConnectionState priorState = _dbConnection.State;

            try
            {
                if ((_dbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                {
                    _dbConnection.Open();
                }

                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                    {
                        cmd.Transaction = _dbTransaction;
                    }
                    cmd.CommandText = sql;
                    if (string.IsNullOrEmpty(geometryColumn))
                    {
                        using (SqlDataAdapter adap = new SqlDataAdapter(cmd))
                        {
                            DataTable dt = new DataTable();
                            adap.FillSchema(dt, SchemaType.Source);
                            DataColumn col = (from DataColumn c in dt.Columns
                                              where c.DataType == typeof(SqlGeometry)
                                              select c).FirstOrDefault();
                            if (col != null)
                            {
                                geometryColumn = col.ColumnName;
                            }
                        }
                    }
                    else
                    {
                        geometryColumn = UnquoteIdentifier(geometryColumn);
                    }

                    if (!string.IsNullOrEmpty(geometryColumn))
                    {
                        cmd.CommandText = string.Format("WITH cte AS ({0}) SELECT DISTINCT {1}.[STSrid] FROM cte WHERE {1} IS NOT NULL", sql, QuoteIdentifier(geometryColumn));
                        var rdr = cmd.ExecuteReader();

                        int rowCount = 0;
                        int srid = -1;
                        // The loop keeps only the first SRID and stops on the second with rowCount at
                        // 2. Any table whose geometries carry more than one SRID therefore falls
                        // to the default branch and returns null.
                        while (rdr.Read() && rowCount++ == 0)
                        {
                            srid = rdr.GetInt32(0);
                        }
                        if (rdr != null && !rdr.IsClosed)
                        {
                            rdr.Close();
                        }

                        switch (rowCount)
                        {
                            case 0:
                                return null;
                            case 1:
                                return srid;
                            default:
                                return null;
                        }
                    }

                    return null;
                }
            }
            finally
            {
                if (priorState == ConnectionState.Closed)
                {
                    _dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Builds the CREATE TABLE column definitions in a fixed order: the id column NOT NULL, the
        /// geometry column, each editable layer field whose type maps to a database type, then any
        /// absent shape length and area columns and the three edit-tracking columns. Non-empty
        /// default statements for the copied fields go into defaultCmds for the caller to run once
        /// the table exists.
        /// </summary>
        protected override List<string> GetListOfDbCreateTableFields(ConnectionFile connectionFile, DbFeatureClass dbFClass, IFields fields, ref List<string> defaultCmds)
        {
            List<string> createSql = new List<string>();

            string fieldType = null;
            // MakeUnique may give the id or geometry column a new name that avoids the layer's
            // field names. The new name is written back into dbFClass so that every later
            // statement uses it.
            string uniqueName = GISquirrelUtilities.MakeUnique(dbFClass.IdColumn, fields, ColumnTypes.Oid);
            if (uniqueName != dbFClass.IdColumn)
            {
                dbFClass.IdColumn = uniqueName;
            }
            uniqueName = GISquirrelUtilities.MakeUnique(dbFClass.GeometryColumn, fields, ColumnTypes.Geometry);
            if (uniqueName != dbFClass.GeometryColumn)
            {
                dbFClass.GeometryColumn = uniqueName;
            }

            createSql.Add(string.Format("{0} {1} NOT NULL", QuoteIdentifier(dbFClass.IdColumn), IdFieldType));
            // Every column except the id is created NULL, so a feature without a shape or an
            // attribute value can still be stored.
            createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(dbFClass.GeometryColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeGeometry, 0)));

            IField field;
            for (int o = 0; o < fields.FieldCount; o++)
            {
                field = fields.get_Field(o);
                fieldType = ConvertEsriToDbFieldType(field.Type, field.Length);
                // Geometry fields are skipped because the geometry column is already defined, as
                // are non-editable fields; a field type with no mapping gives an empty fieldType
                // and the field is left out.
                if (!string.IsNullOrEmpty(fieldType) && field.Type != esriFieldType.esriFieldTypeGeometry && field.Editable)
                {
                    createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(field.Name), fieldType));

                    string defaultCmd = SetColumnDefault(dbFClass.DataSourceSchema, dbFClass.DataSource, field);
                    if (!string.IsNullOrEmpty(defaultCmd))
                    {
                        defaultCmds.Add(defaultCmd);
                    }
                }
            }

            // Polylines get only a length column, polygons both length and area; each one is added
            // only if the layer has no field of that name.
            switch (dbFClass.GeometryType)
            {
                case esriGeometryType.esriGeometryPolyline:
                    if (fields.FindField(Resources.ShapeLengthColumn) == -1)
                    {
                        createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.ShapeLengthColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0)));
                    }
                    break;
                case esriGeometryType.esriGeometryPolygon:
                    if (fields.FindField(Resources.ShapeLengthColumn) == -1)
                    {
                        createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.ShapeLengthColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0)));
                    }
                    if (fields.FindField(Resources.ShapeAreaColumn) == -1)
                    {
                        createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.ShapeAreaColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0)));
                    }
                    break;
            }

            // The edit-tracking columns are added when the layer lacks them.
            // AddParametersToFeatureCommand fills the two last-edited ones when its flags ask for
            // it.
            if (fields.FindField(Resources.LastEditedByColumn) == -1)
            {
                createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.LastEditedByColumn), DefaultTextFieldType));
            }
            if (fields.FindField(Resources.LastEditedDateColumn) == -1)
            {
                createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.LastEditedDateColumn), DefaultDateFieldType));
            }
            if (fields.FindField(Resources.LockedByColumn) == -1)
            {
                createSql.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.LockedByColumn), DefaultTextFieldType));
            }

            return createSql;
        }

        /// <summary>
        /// Fills cmd's parameters for writing one feature: geometry, primary key, optional
        /// edit-tracking values, shape length and area, then every remaining editable attribute.
        /// dbParameters collects them and its list is added to cmd at the end, so a name added
        /// earlier is skipped in the attribute loop.
        /// </summary>
        protected override void AddParametersToFeatureCommand(SqlCommand cmd, DbParametersMssql dbParameters, DbFeatureClass dbFClass, IFeature feature, bool insertPK, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEdeditedBy, bool insertLastEditedDate)
        {
            try
            {
                // The geometry parameter goes first. Because FieldList() is checked in the loop
                // below, later fields with the same name are not added twice. A feature without a
                // shape gets NULL in the nullable geometry column.
                dbParameters.AddParameter(dbFClass.GeometryColumn, feature.Shape == null ? Microsoft.SqlServer.Types.SqlGeometry.Null : ShapeConversions.ConvertEsriGeometryToSqlGeometry(feature.Shape, dbFClass.SpatialReference), "GEOMETRY");

                // When a key must be inserted but none is supplied, the feature OID becomes the
                // key and attribute parameters are named from field names instead of aliases. A
                // supplied pkVal is used as it is, and with insertPK false and pkVal null no key
                // parameter is added.
                bool usePrimaryKeyName = insertPK && (pkVal == null);
                if (usePrimaryKeyName && feature.HasOID)
                {
                    dbParameters.AddParameter(dbFClass.IdColumn, feature.OID, string.Empty);
                }
                else if (pkVal != null)
                {
                    dbParameters.AddParameter(dbFClass.IdColumn, pkVal, string.Empty);
                }
                if (insertLastEdeditedBy)
                {
                    dbParameters.AddParameter(Resources.LastEditedByColumn, UserName, string.Empty);
                }
                if (insertLastEditedDate)
                {
                    // The edit time is this machine's local clock, not the server's.
                    dbParameters.AddParameter(Resources.LastEditedDateColumn, System.DateTime.Now, string.Empty);
                }

                dbParameters.AddShapeLengthAreaParameters(dbFClass, feature, esriLengthField, esriAreaField);

                string fieldName = null;
                IFields fields = feature.Fields;
                for (int o = 0; o < fields.FieldCount; o++)
                {
                    IField field = fields.get_Field(o);

                    fieldName = usePrimaryKeyName ? QuoteIdentifier(field.Name) : QuoteIdentifier(field.AliasName);

                    // Geometry and OID fields are covered above, and the esriLengthField and
                    // esriAreaField fields by AddShapeLengthAreaParameters; fieldName is unquoted
                    // before the FieldList check.
                    if (!string.IsNullOrEmpty(ConvertEsriToDbFieldType(field.Type, field.Length)) &&
                        field.Editable && field.Type != esriFieldType.esriFieldTypeGeometry &&
                        field.Type != esriFieldType.esriFieldTypeOID && !field.Name.Equals(esriLengthField) &&
                        !field.Name.Equals(esriAreaField) && !dbParameters.FieldList().Contains(UnquoteIdentifier(fieldName)))
                    {
                        dbParameters.AddParameter(fieldName, feature.get_Value(o), string.Empty);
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
        /// Returns a parameter name for the field at currOrdinal that does not clash with those
        /// already in dbParameters. It stores the field name in _paramName for MatchDbParameter,
        /// counts the parameters matching that name with or without _digits suffixes, and appends
        /// the count. Example: for field NAME with NAME and NAME_1 already present the count is 2,
        /// giving NAME_2; with no match it returns NAME.
        /// </summary>
        protected string GetParameterName(int currOrdinal, IFields fields, DbParametersMssql dbParameters)
        {
            this._paramName = fields.get_Field(currOrdinal).Name;
            IDataParameter[] param = Array.FindAll(dbParameters.Parameters(), MatchDbParameter);
            return (param.Length == 0) ? _paramName : string.Format("{0}_{1}", _paramName, param.Length);
        }

        /// <summary>
        /// Builds a WHERE condition that selects shapes intersecting envelope, written as a closed
        /// five-point WKT polygon in the feature class SRID. Example: X from 0 to 10 and Y from 5
        /// to 8 with FactoryCode 4326 gives POLYGON((0 5,0 8,10 8,10 5,0 5)) inside
        /// geometry::STGeomFromText(...,4326), tested with STIntersects(...)=1. Returns null
        /// without a spatial reference or without a non-empty envelope.
        /// </summary>
        protected override string GetBoundingQuery(IEnvelope envelope, DbFeatureClass dbFClass)
        {
            if (dbFClass != null && dbFClass.SpatialReference != null && envelope != null && !envelope.IsEmpty)
            {
                // Format slots 2 and 3 are the X minimum and maximum, and slots 4 and 5 the Y
                // minimum and maximum.
                return string.Format("{0}.STIntersects(geometry::STGeomFromText('POLYGON(({2} {4},{2} {5},{3} {5},{3} {4},{2} {4}))',{1}))=1",
                    QuoteIdentifier(dbFClass.GeometryColumn),
                    dbFClass.SpatialReference.FactoryCode,
                    GetCoordinateString(envelope.XMin),
                    GetCoordinateString(envelope.XMax),
                    GetCoordinateString(envelope.YMin),
                    GetCoordinateString(envelope.YMax));
            }
            return null;
        }

        /// <summary>
        /// Converts an ArcObjects geometry to SqlGeometry in its own spatial reference, or returns
        /// null for a null geometry.
        /// </summary>
        protected override object GetGeometry(IGeometry g)
        {
            if (g != null)
            {
                return ShapeConversions.ConvertEsriGeometryToSqlGeometry(g, g.SpatialReference);
            }
            return null;
        }

        /// <summary>
        /// Passes the feature class's catalog, schema, table and geometry column to the general
        /// overload below.
        /// </summary>
        private bool CreateSpatialIndex(SqlCommand cmd, DbFeatureClass dbFClass, ref IEnvelope envelope, bool showMsg = true)
        {
            return CreateSpatialIndex(cmd, dbFClass.Catalog, dbFClass.DataSourceSchema, dbFClass.DataSource, dbFClass.GeometryColumn, ref envelope, showMsg);
        }

        /// <summary>
        /// Creates a spatial index named geom_sidx on a table given by optional database, optional
        /// schema, name and geometry column, reusing cmd. It counts clustered primary keys, asks
        /// the user when showMsg is true, computes extent and SRID from the data if envelope is
        /// empty, widens tiny extents and builds the index. It returns true only after CREATE
        /// SPATIAL INDEX runs; a table without the key shows a message when showMsg is true, and
        /// errors go to _errorMsg.
        /// </summary>
        private bool CreateSpatialIndex(SqlCommand cmd, string dbName, string schemaName, string tableName, string geometryColumn, ref IEnvelope envelope, bool showMsg = true)
        {
            if (cmd != null && cmd.Connection != null && !string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(geometryColumn))
            {
                try
                {
                    // Without a schema the database name is dropped as well, and the key lookup
                    // matches on the table name alone in the current database.
                    if (string.IsNullOrEmpty(schemaName)) { dbName = null; }
                    // cmd may still carry parameters from the caller's earlier query, such as the
                    // tessellation lookup in Envelope, so they are cleared before new ones with
                    // the same names are added.
                    cmd.Parameters.Clear();
                    cmd.CommandText = string.IsNullOrEmpty(schemaName) ?
                        string.Format("SELECT COUNT(*) AS N FROM [sys].[indexes] i INNER JOIN [sys].[objects] o ON i.[object_id] = o.[object_id] WHERE i.[is_primary_key] = 1 AND i.[type_desc] = 'CLUSTERED' AND o.[name] = {0}",
                            ParameterName("tableName")) :
                        string.Format("SELECT COUNT(*) AS N FROM {0}[sys].[indexes] i INNER JOIN {0}[sys].[objects] o ON i.[object_id] = o.[object_id] INNER JOIN {0}[sys].[schemas] s ON o.[schema_id] = s.[schema_id] WHERE i.[is_primary_key] = 1 AND i.[type_desc] = 'CLUSTERED' AND s.[name] = {1} AND o.[name] = {2}",
                            (string.IsNullOrEmpty(dbName) ? string.Empty : QuoteIdentifier(dbName) + "."), ParameterName("schemaName"), ParameterName("tableName"));
                    cmd.Parameters.Add(new SqlParameter(ParameterName("tableName"), UnquoteIdentifier(tableName)));
                    if (!string.IsNullOrEmpty(schemaName))
                    {
                        cmd.Parameters.Add(new SqlParameter(ParameterName("schemaName"), UnquoteIdentifier(schemaName)));
                    }
                    // COUNT(*) gives an int, so the cast below holds; a count above zero means a
                    // clustered primary key exists.
                    object val = cmd.ExecuteScalar();
                    cmd.Parameters.Clear();
                    if (val != null && val != DBNull.Value)
                    {
                        if ((int)val > 0)
                        {
                            if (!showMsg ||
                                MessageBox.Show(string.Format("Table {0}{1} does not appear to have a spatial index.\n" +
                                    "Would you like to create one now (this may take some time if there are a lot of features)?",
                                    (string.IsNullOrEmpty(dbName) ? string.Empty : QuoteIdentifier(dbName) + "."),
                                    QualifyTableName(schemaName, tableName, true)),
                                    Seldanix.GISquirrel.Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                            {
                                if (envelope == null)
                                {
                                    envelope = new EnvelopeClass();
                                }

                                if (envelope.IsEmpty)
                                {
                                    // TOP 1 samples one row's SRID for the envelope's spatial
                                    // reference. An empty table returns null here, which skips the
                                    // scan and leaves envelope empty, so no index is created and
                                    // false is returned.
                                    cmd.CommandText = string.Format("SELECT TOP 1 {0}.STSrid FROM {1}{2}{3}",
                                        QuoteIdentifier(geometryColumn),
                                        (string.IsNullOrEmpty(dbName) ? string.Empty : QuoteIdentifier(dbName) + "."),
                                        (string.IsNullOrEmpty(schemaName) ? string.Empty : QuoteIdentifier(schemaName) + "."),
                                        QuoteIdentifier(tableName));
                                    object srid = cmd.ExecuteScalar();
                                    if (srid != null)
                                    {
                                        // The timeout is the larger of the configured
                                        // CommandTimeout and 1800 seconds.
                                        cmd.CommandTimeout = Seldanix.GISquirrel.Properties.Settings.Default.CommandTimeout > 1800 ? Seldanix.GISquirrel.Properties.Settings.Default.CommandTimeout : 1800;
                                        cmd.CommandText = string.Format("SELECT MIN({0}.STEnvelope().STPointN(1).STX),MIN({0}.STEnvelope().STPointN(1).STY),MAX({0}.STEnvelope().STPointN(3).STX),MAX({0}.STEnvelope().STPointN(3).STY) FROM {1}{2}",
                                            QuoteIdentifier(geometryColumn),
                                            (string.IsNullOrEmpty(dbName) ? string.Empty : QuoteIdentifier(dbName) + "."),
                                            QualifyTableName(schemaName, tableName, true));

                                        using (SqlDataReader reader = cmd.ExecuteReader())
                                        {
                                            if (reader.Read())
                                            {
                                                // A NULL SRID in the sampled row gives an unknown
                                                // coordinate system instead of one made by the
                                                // factory.
                                                envelope.SpatialReference = srid == DBNull.Value || srid == null ?
                                                    new UnknownCoordinateSystemClass() :
                                                    (ISpatialReference)new SpatialReferenceEnvironmentClass().CreateSpatialReference((int)srid);
                                                // Columns 0 to 3 are the lowest lower-left X and Y
                                                // and the highest upper-right X and Y over all shape
                                                // envelopes.
                                                envelope.PutCoords(reader.GetDouble(0), reader.GetDouble(1), reader.GetDouble(2), reader.GetDouble(3));
                                                reader.Close();
                                            }
                                            else
                                            {
                                                reader.Close();
                                                return false;
                                            }
                                        }
                                    }
                                }
                                if (!envelope.IsEmpty)
                                {
                                    if (((IArea)envelope).Area < 1.0)
                                    {
                                        envelope.Expand(0.5, 0.5, false);
                                    }
                                    cmd.CommandTimeout = Seldanix.GISquirrel.Properties.Settings.Default.CommandTimeout > 1800 ? Seldanix.GISquirrel.Properties.Settings.Default.CommandTimeout : 1800;
                                    cmd.CommandText = string.Format("CREATE SPATIAL INDEX [geom_sidx] ON {0}{1} ({2}) " +
                                        "WITH (BOUNDING_BOX=(xmin={3},ymin={4},xmax={5},ymax={6}),GRIDS=(HIGH, HIGH, HIGH, HIGH),CELLS_PER_OBJECT=16)",
                                        (string.IsNullOrEmpty(dbName) ? string.Empty : QuoteIdentifier(dbName) + "."),
                                        QualifyTableName(schemaName, tableName, true),
                                        QuoteIdentifier(geometryColumn),
                                        envelope.XMin.ToString("G", _ciUS),
                                        envelope.YMin.ToString("G", _ciUS),
                                        envelope.XMax.ToString("G", _ciUS),
                                        envelope.YMax.ToString("G", _ciUS)
                                    );
                                    cmd.Connection = _dbConnection;
                                    cmd.ExecuteNonQuery();

                                    return true;
                                }
                            }
                        }
                        else if (showMsg)
                        {
                            MessageBox.Show(string.Format("Table {0}{1}{2} does not appear to have a spatial index.\nA spatial index cannot be added because the table lacks a clustered primary key.",
                                (string.IsNullOrEmpty(dbName) ? string.Empty : QuoteIdentifier(dbName) + "."),
                                (string.IsNullOrEmpty(schemaName) ? string.Empty : QuoteIdentifier(schemaName) + "."),
                                QuoteIdentifier(tableName)),
                                Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                    }
                }
                catch (Exception err)
                {
                    _errorMsg = err.Message;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets envelope to the XY domain of spatRef, the extent used when neither data nor index
        /// bounds give one, and creates the envelope if it is null. With a null spatRef the
        /// envelope is left as it was.
        /// </summary>
        private void GetBoundingBoxOfSpatialReference(ref IEnvelope envelope, ISpatialReference spatRef)
        {
            if (spatRef != null)
            {
                double mXMin = 0;
                double mXMax = 0;
                double mYMin = 0;
                double mYMax = 0;
                // GetDomain returns X min, X max, Y min, Y max in that order, which differs from
                // the assignment order below.
                spatRef.GetDomain(out mXMin, out mXMax, out mYMin, out mYMax);
                if (envelope == null)
                {
                    envelope = new EnvelopeClass();
                }
                envelope.XMin = mXMin;
                envelope.YMin = mYMin;
                envelope.XMax = mXMax;
                envelope.YMax = mYMax;
            }
        }

        /// <summary>
        /// Formats a coordinate for WKT text with _ciUS. An infinite value becomes a finite extreme
        /// double and NaN becomes 0, so the polygon built in GetBoundingQuery always gets numeric
        /// coordinates.
        /// </summary>
        private string GetCoordinateString(double value)
        {
            if (double.IsInfinity(value))
            {
                return double.MaxValue.ToString("G", _ciUS);
            }
            else if (double.IsNegativeInfinity(value))
            {
                return double.MinValue.ToString("G", _ciUS);
            }
            else if (double.IsNaN(value))
            {
                return (0).ToString("G", _ciUS);
            }
            return value.ToString("G", _ciUS);
        }

        /// <summary>
        /// Reads the bounding box stored with a table's spatial indexes into bbox and records the
        /// index name in sti.SpatialIndex. With several spatial indexes the boxes are combined by
        /// minimum and maximum, and the name is that of the lowest index_id. The box is projected
        /// into bbox's spatial reference when the SRID sampled from the table differs. Returns
        /// whether bbox is non-empty afterwards; errors are swallowed and give false.
        /// </summary>
        private bool GetBoundingBoxOfIndex(ref IEnvelope bbox, TableInfo sti, SqlCommand cmd, ISpatialReferenceFactory2 spatRefFact = null)
        {
            if (bbox != null && sti != null && _dbConnection != null)
            {
                bool cmdCreated = false;
                // A command is created only when none is passed in, and then disposed in finally;
                // a passed command is reused after its parameters are cleared.
                if (cmd == null)
                {
                    cmd = _dbConnection.CreateCommand();
                    cmdCreated = true;
                }
                else
                {
                    cmd.Parameters.Clear();
                }

                // The connection state is recorded so that finally closes only a connection this
                // method opened.
                ConnectionState priorState = cmd.Connection.State;
                try
                {
                    if ((priorState & ConnectionState.Open) != ConnectionState.Open)
                    {
                        cmd.Connection.Open();
                    }

                    if (cmd.Connection.State == ConnectionState.Open)
                    {
                        if (_dbTransaction != null && cmd.Transaction == null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }

                        string schemaParamName = ParameterName("tableSchema");
                        string tableParamName = ParameterName("tableName");
                        // The IF ... ELSE batch returns either the index name, the four bounds and
                        // a sampled SRID, or a row of NULLs when the table has no spatial index.
                        // The schema-less form matches on table name alone.
                        if (string.IsNullOrEmpty(sti.TableSchema))
                        {
                            cmd.CommandText = string.Format("IF (SELECT count(*) AS N FROM {0}[sys].[tables] t INNER JOIN {0}[sys].[spatial_index_tessellations] sit ON t.[object_id] = sit.[object_id] INNER JOIN {0}[sys].[objects] o ON t.[object_id] = o.[object_id] WHERE o.[name] = @tableName) > 0 WITH cte AS (SELECT MIN(sit.index_id) AS index_id,MIN([bounding_box_xmin]) AS bounding_box_xmin,MIN([bounding_box_ymin]) AS bounding_box_ymin,MAX([bounding_box_xmax]) AS bounding_box_xmax,MAX([bounding_box_ymax]) AS bounding_box_ymax FROM {0}[sys].[tables] t INNER JOIN {0}[sys].[spatial_index_tessellations] sit ON t.[object_id] = sit.[object_id] WHERE t.name = @tableName) SELECT ix.[name] AS index_name,cte.bounding_box_xmin,cte.bounding_box_ymin,cte.bounding_box_xmax,cte.bounding_box_ymax,(SELECT TOP 1 {1}.STSrid FROM {2}{3}) AS srid FROM cte INNER JOIN {0}[sys].[indexes] ix ON cte.[index_id] = ix.[index_id] INNER JOIN {0}[sys].[objects] o on ix.[object_id] = o.[object_id] AND o.[name] = @tableName ELSE SELECT NULL AS bounding_box_xmin, NULL AS bounding_box_ymin, NULL AS bounding_box_xmax, NULL AS bounding_box_ymax, NULL AS srid",
                                string.IsNullOrEmpty(sti.TableCatalog) ? string.Empty : string.Format("{0}.", QuoteIdentifier(sti.TableCatalog)),
                                QuoteIdentifier(sti.GeometryColumnName),
                                string.IsNullOrEmpty(sti.TableCatalog) ? string.Empty : string.Format("{0}..", QuoteIdentifier(sti.TableCatalog)),
                                QualifyTableName(sti.TableSchema, sti.TableName, true)
                            );
                            cmd.Parameters.AddWithValue(tableParamName, sti.TableName);
                        }
                        else
                        {
                            cmd.CommandText = string.Format("IF (SELECT count(*) AS N FROM {0}[sys].[tables] t INNER JOIN {0}[sys].[spatial_index_tessellations] sit ON t.[object_id] = sit.[object_id] INNER JOIN {0}[sys].[objects] o ON t.[object_id] = o.[object_id] WHERE o.[name] = @tableName) > 0 WITH cte AS (SELECT MIN(sit.index_id) AS index_id,MIN([bounding_box_xmin]) AS bounding_box_xmin,MIN([bounding_box_ymin]) AS bounding_box_ymin,MAX([bounding_box_xmax]) AS bounding_box_xmax,MAX([bounding_box_ymax]) AS bounding_box_ymax FROM {0}[sys].[tables] t INNER JOIN {0}[sys].[schemas] s ON t.[schema_id] = s.[schema_id] INNER JOIN {0}[sys].[spatial_index_tessellations] sit ON t.[object_id] = sit.[object_id] WHERE s.[name] = @tableSchema AND t.name = @tableName) SELECT ix.[name] AS index_name,cte.bounding_box_xmin,cte.bounding_box_ymin,cte.bounding_box_xmax,cte.bounding_box_ymax,(SELECT TOP 1 {1}.STSrid FROM {0}{2}) AS srid FROM cte INNER JOIN {0}[sys].[indexes] ix ON cte.[index_id] = ix.[index_id] INNER JOIN {0}[sys].[objects] o on ix.[object_id] = o.[object_id] AND o.[name] = @tableName INNER JOIN {0}[sys].[schemas] s ON o.[schema_id] = s.[schema_id] AND s.[name] = @tableSchema ELSE SELECT NULL AS bounding_box_xmin,NULL AS bounding_box_ymin,NULL AS bounding_box_xmax,NULL AS bounding_box_ymax,NULL AS srid",
                                string.IsNullOrEmpty(sti.TableCatalog) ? string.Empty : string.Format("{0}.", QuoteIdentifier(sti.TableCatalog)),
                                QuoteIdentifier(sti.GeometryColumnName),
                                QualifyTableName(sti.TableSchema, sti.TableName, true));
                            cmd.Parameters.AddWithValue(schemaParamName, sti.TableSchema);
                            cmd.Parameters.AddWithValue(tableParamName, sti.TableName);
                        }

                        using (IDataReader rdr = cmd.ExecuteReader())
                        {
                            // Column 0 holds the index name in the first branch and NULL in the
                            // fallback row, so testing it alone tells the two apart; bbox is left
                            // untouched when there is no index.
                            if (rdr.Read() && !rdr.IsDBNull(0))
                            {
                                sti.SpatialIndex = rdr.GetString(0);
                                IEnvelope env = new EnvelopeClass();
                                env.SpatialReference = rdr.IsDBNull(5) ? new UnknownCoordinateSystemClass() : (ISpatialReference)(spatRefFact ?? new SpatialReferenceEnvironmentClass()).CreateSpatialReference(rdr.GetInt32(5));
                                env.PutCoords(rdr.GetDouble(1), rdr.GetDouble(2), rdr.GetDouble(3), rdr.GetDouble(4));
                                if (env.SpatialReference.FactoryCode != bbox.SpatialReference.FactoryCode)
                                {
                                    env.Project(bbox.SpatialReference);
                                }
                                bbox = env;
                            }
                            if (!rdr.IsClosed)
                            {
                                rdr.Close();
                            }
                        }
                        return !bbox.IsEmpty;
                    }
                }
                catch { }
                finally
                {
                    if (cmdCreated && cmd != null)
                    {
                        cmd.Dispose();
                    }
                    // Only the shared connection is closed, and only if it was not open when this
                    // method began.
                    if (priorState != ConnectionState.Open && _dbConnection != null && _dbConnection.State == ConnectionState.Open)
                    {
                        try { _dbConnection.Close(); }
                        catch { }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unions the spatial index bounding boxes of several tables, such as those under a view,
        /// into bbox, projected into its spatial reference. A table with no spatial index is
        /// offered one through the private CreateSpatialIndex, and its computed extent joins the
        /// union when that succeeds. Returns whether bbox ends non-empty; errors are swallowed and
        /// give false.
        /// </summary>
        private bool GetBoundingBoxOfIndexes(ref IEnvelope bbox, List<TableInfo> spatialTables, SqlCommand cmd)
        {
            if (bbox != null && bbox.SpatialReference != null && spatialTables != null && spatialTables.Any() &&
                cmd != null && _dbConnection != null)
            {
                bool cmdCreated = false;
                if (cmd == null)
                {
                    cmd = _dbConnection.CreateCommand();
                    cmdCreated = true;
                }
                ConnectionState priorState = cmd.Connection.State;

                try
                {
                    if ((priorState & ConnectionState.Open) != ConnectionState.Open)
                    {
                        cmd.Connection.Open();
                    }

                    if (cmd.Connection.State == ConnectionState.Open)
                    {
                        if (_dbTransaction != null && cmd.Transaction == null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }

                        string schemaParamName = ParameterName("tableSchema");
                        string tableParamName = ParameterName("tableName");
                        // The doubled braces come out of this Format as {0}, so this call only
                        // fills in the parameter names, and the Format in the loop later puts the
                        // quoted catalog into {0}. The schema and table arguments passed there
                        // have no slot in the text.
                        string existsBBoxScript = string.Format("SELECT count(*) AS N FROM {{0}}.[sys].[tables] t INNER JOIN {{0}}.[sys].[spatial_index_tessellations] sit ON t.[object_id] = sit.[object_id] INNER JOIN {{0}}.[sys].[objects] o ON t.[object_id] = o.[object_id] INNER JOIN {{0}}.[sys].[schemas] s ON t.[schema_id] = s.[schema_id] WHERE s.[name] = {0} AND o.[name] = {1}", schemaParamName, tableParamName);
                        // A separate command runs the existence check, leaving cmd free for the
                        // create or read queries on the same table.
                        using (SqlCommand existsBBoxCommand = _dbConnection.CreateCommand())
                        {
                            if (_dbTransaction != null)
                            {
                                existsBBoxCommand.Transaction = _dbTransaction;
                            }
                            existsBBoxCommand.Parameters.Add(new SqlParameter(schemaParamName, DbType.String));
                            existsBBoxCommand.Parameters.Add(new SqlParameter(tableParamName, DbType.String));

                            // Slots: {0} catalog, {1} schema, {2} table, {3} geometry column, {4}
                            // and {5} the schema and table parameter names. The result has the
                            // four aggregated bounds in columns 0 to 3 and a sampled SRID in
                            // column 4.
                            string indexScript = "WITH cte AS (SELECT MIN([bounding_box_xmin]) AS bounding_box_xmin,MIN([bounding_box_ymin]) AS bounding_box_ymin,MAX([bounding_box_xmax]) AS bounding_box_xmax,MAX([bounding_box_ymax]) AS bounding_box_ymax FROM {0}.[sys].[tables] t INNER JOIN {0}.[sys].[spatial_index_tessellations] sit ON t.[object_id] = sit.[object_id] INNER JOIN {0}.[sys].[schemas] s ON t.[schema_id] = s.[schema_id] WHERE s.[name] = {4} AND t.name = {5}) SELECT cte.*, (SELECT TOP 1 {3}.STSrid FROM {0}.{1}.{2}) AS srid FROM cte";
                            ISpatialReferenceFactory2 spatRefFact = new SpatialReferenceEnvironmentClass();
                            foreach (var sti in spatialTables)
                            {
                                existsBBoxCommand.CommandText = string.Format(existsBBoxScript, QuoteIdentifier(sti.TableCatalog), sti.TableSchema, sti.TableName);
                                existsBBoxCommand.Parameters[schemaParamName].Value = sti.TableSchema;
                                existsBBoxCommand.Parameters[tableParamName].Value = sti.TableName;

                                IEnvelope env = null;
                                // COUNT(*) returns an int, so the cast holds; zero means the table
                                // has no spatial index yet.
                                if ((int)existsBBoxCommand.ExecuteScalar() == 0)
                                {
                                    // showMsg is true here, so the user is asked before each
                                    // absent index is built; env stays null unless this call
                                    // returns true.
                                    if (CreateSpatialIndex(cmd, sti.TableCatalog, sti.TableSchema, sti.TableName, sti.GeometryColumnName, ref env, true))
                                    {
                                        if (env.SpatialReference.FactoryCode != bbox.SpatialReference.FactoryCode)
                                        {
                                            env.Project(bbox.SpatialReference);
                                        }
                                        // The first box found replaces the empty bbox outright,
                                        // and later ones are unioned into it.
                                        if (bbox.IsEmpty)
                                        {
                                            bbox = env;
                                        }
                                        else
                                        {
                                            bbox.Union(env);
                                        }
                                    }
                                }
                                else
                                {
                                    cmd.Parameters.Clear();
                                    cmd.CommandText = string.Format(indexScript, QuoteIdentifier(sti.TableCatalog),
                                        QuoteIdentifier(sti.TableSchema), QuoteIdentifier(sti.TableName), QuoteIdentifier(sti.GeometryColumnName),
                                        schemaParamName, tableParamName);
                                    cmd.Parameters.AddWithValue(schemaParamName, sti.TableSchema);
                                    cmd.Parameters.AddWithValue(tableParamName, sti.TableName);
                                    using (IDataReader rdr = cmd.ExecuteReader())
                                    {
                                        if (rdr.Read() && !rdr.IsDBNull(0))
                                        {
                                            env = new EnvelopeClass();
                                            env.SpatialReference = rdr.IsDBNull(4) ? new UnknownCoordinateSystemClass() :
                                                (ISpatialReference)spatRefFact.CreateSpatialReference(rdr.GetInt32(4));
                                            env.PutCoords(rdr.GetDouble(0), rdr.GetDouble(1), rdr.GetDouble(2), rdr.GetDouble(3));
                                            if (env.SpatialReference.FactoryCode != bbox.SpatialReference.FactoryCode)
                                            {
                                                env.Project(bbox.SpatialReference);
                                            }
                                            if (bbox.IsEmpty)
                                            {
                                                bbox = env;
                                            }
                                            else
                                            {
                                                bbox.Union(env);
                                            }
                                        }
                                        if (!rdr.IsClosed)
                                        {
                                            rdr.Close();
                                        }
                                    }
                                }
                            }
                        }
                        return !bbox.IsEmpty;
                    }
                }
                catch { }
                finally
                {
                    if (cmdCreated && cmd != null)
                    {
                        cmd.Dispose();
                    }
                    if (priorState != ConnectionState.Open && _dbConnection != null && _dbConnection.State == ConnectionState.Open)
                    {
                        try { _dbConnection.Close(); }
                        catch { }
                    }
                }
            }
            return false;
        }

        // Get bounding box by querying spatial column which causes SQL Server to perform a clustered index scan.  Not optimal.
        private bool GetBoundingBoxOfRelation(ref IEnvelope boundingBoxEnvelope, DbFeatureClass dbFClass, SqlCommand cmd)
        {
            // Needs an open connection on cmd and never opens one. It computes the minimum and
            // maximum corner coordinates over all shapes of the table or view; when the relation
            // has no shapes the first column is NULL and the envelope keeps its earlier
            // coordinates, yet the method still returns true.
            if (dbFClass != null && cmd != null && cmd.Connection != null && cmd.Connection.State == ConnectionState.Open)
            {
                if (boundingBoxEnvelope == null)
                {
                    // A null envelope is created in the feature class spatial reference; this is
                    // how RebuildSpatialIndexAfterEditing gets an extent when none was passed.
                    boundingBoxEnvelope = new EnvelopeClass() { SpatialReference = dbFClass.SpatialReference };
                }

                if (_dbTransaction != null && cmd.Transaction == null)
                {
                    cmd.Transaction = _dbTransaction;
                }

                cmd.Parameters.Clear();
                // SQL Server 2008 lacks geometry::EnvelopeAggregate, so for that version the
                // lower-left (STPointN(1)) and upper-right (STPointN(3)) corners of every shape's
                // envelope are gathered and reduced with MIN and MAX. Later versions aggregate one
                // envelope and read its corners. Both forms return four columns, read by position.
                cmd.CommandText = string.Format(_databaseVersion == MssqlVersion.SQLServer2008 ?
                    "WITH env AS (SELECT {0}.STEnvelope() AS envelope FROM {1}),llur AS (SELECT envelope.STPointN(1) AS point FROM env UNION ALL SELECT envelope.STPointN(3) FROM env) SELECT MIN(point.STX) as minX,MIN(point.STY) as minY,MAX(point.STX) as maxX,MAX(point.STY) as maxY FROM llur" :
                    "WITH cte AS (SELECT geometry::EnvelopeAggregate({0}) AS envelope FROM {1}) SELECT envelope.STPointN(1).STX AS xMin,envelope.STPointN(1).STY AS YMin,envelope.STPointN(3).STX AS xMax,envelope.STPointN(3).STY AS xMax FROM cte",
                    QuoteIdentifier(dbFClass.GeometryColumn),
                    QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)
                );
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read() && !(rdr[0] is DBNull))
                    {
                        boundingBoxEnvelope.XMin = rdr.GetDouble(0);
                        boundingBoxEnvelope.YMin = rdr.GetDouble(1);
                        boundingBoxEnvelope.XMax = rdr.GetDouble(2);
                        boundingBoxEnvelope.YMax = rdr.GetDouble(3);
                        rdr.Close();
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null-safe wrapper: a null feature class gives false.
        /// </summary>
        private bool HasClusteredPrimaryKey(DbFeatureClass dbFClass)
        {
            return dbFClass != null && HasClusteredPrimaryKey(dbFClass.DataSourceSchema, dbFClass.DataSource);
        }

        /// <summary>
        /// Null-safe wrapper: a null table info gives false.
        /// </summary>
        private bool HasClusteredPrimaryKey(TableInfo sti)
        {
            return sti != null && HasClusteredPrimaryKey(sti.TableSchema, sti.TableName);
        }

        /// <summary>
        /// Returns true when the table's primary key is its clustered index, which SQL Server
        /// always numbers index_id 1. It needs an already open connection and returns false when
        /// the connection is closed or the query fails; without a schema only the table name is
        /// matched, in any schema.
        /// </summary>
        private bool HasClusteredPrimaryKey(string schemaName, string tableName)
        {
            if (!string.IsNullOrEmpty(tableName) && _dbConnection != null && _dbConnection.State == ConnectionState.Open)
            {
                try
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                        {
                            cmd.Transaction = _dbTransaction;
                        }

                        if (string.IsNullOrEmpty(schemaName))
                        {
                            cmd.CommandText = string.Format("SELECT [name] FROM [sys].[indexes] WHERE [is_primary_key] = 1 AND [index_id] = 1 AND OBJECT_NAME([object_id]) = {0}", ParameterName("tableName"));
                            cmd.Parameters.Add(new SqlParameter(ParameterName("tableName"), tableName));
                        }
                        else
                        {
                            cmd.CommandText = string.Format("SELECT [name] FROM [sys].[indexes] WHERE [is_primary_key] = 1 AND [index_id] = 1 AND OBJECT_SCHEMA_NAME([object_id]) = {0} AND OBJECT_NAME([object_id]) = {1}", ParameterName("schemaName"), ParameterName("tableName"));
                            cmd.Parameters.Add(new SqlParameter(ParameterName("schemaName"), schemaName));
                            cmd.Parameters.Add(new SqlParameter(ParameterName("tableName"), tableName));
                        }

                        var v = cmd.ExecuteScalar();
                        // ExecuteScalar gives null when no row matches, meaning there is no
                        // clustered primary key.
                        return v != DBNull.Value && v != null;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Predicate for Array.FindAll in GetParameterName: a case-insensitive match of the whole
        /// parameter name against ParameterName(_paramName) followed by any number of _digits
        /// suffixes, such as that name alone or with _1 or _1_2 appended.
        /// </summary>
        private bool MatchDbParameter(IDataParameter param) { return Regex.IsMatch(param.ParameterName, "^" + ParameterName(_paramName) + @"(_[0-9]+)*\z", RegexOptions.IgnoreCase); }
    }
}

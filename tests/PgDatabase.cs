/*
 * Test support for the PostgreSQL/PostGIS database. Connection settings come from environment
 * variables with local fallbacks, and each ConnectionFile call writes a fresh connection file to
 * the temp folder. Execute runs SQL on its own short connection. The Create methods drop and
 * rebuild a table and then register it. Register makes sure the metadata and domains tables exist,
 * drops any older registration of the same name, and returns the details read back from the
 * database.
 */
using System;
using System.IO;
using ESRI.ArcGIS.Geodatabase;
using Npgsql;

namespace Seldanix.GISquirrel.Tests
{
    /// <summary>
    /// The local PostgreSQL/PostGIS test database (GISQ_PG_* settings), a connection file that
    /// points at it, and tables registered as feature classes through the add-in.
    /// </summary>
    internal static class PgDatabase
    {
        private static string Setting(string name, string fallback)
        {
            // An unset variable gives the fallback value.
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        internal static ConnectionFile ConnectionFile()
        {
            // SSL is disabled.
            var connectionFile = new ConnectionFile(Setting("GISQ_PG_HOST", "127.0.0.1"), int.Parse(Setting("GISQ_PG_PORT", "5432")), SslMode.Disable, false,
                Setting("GISQ_PG_DATABASE", "gisq_test"), Setting("GISQ_PG_USER", "postgres"), Setting("GISQ_PG_PASSWORD", "postgres"));
            // Every call gets a new random file name, so calls never share a connection file.
            connectionFile.File = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".sdeconnect");
            connectionFile.WriteConnectionFile();
            return connectionFile;
        }

        internal static object Execute(string sql, params NpgsqlParameter[] parameters)
        {
            // Every call builds a new connection file just for its connection string.
            using (var connection = new NpgsqlConnection(ConnectionFile().ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddRange(parameters);
                // Callers cast the scalar themselves, for example to long for count(*).
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// A point table of the given number of rows (gid 1..rows at x = gid, y = 2 * gid, created
        /// on 2020-01-gid), registered under its own name.
        /// </summary>
        internal static DbFeatureClass CreatePointFeatureClass(string name, int rows)
        {
            // The table name goes into the SQL text by string.Format, while the row count is a
            // parameter. With rows = 0, generate_series(1, 0) yields nothing and the table is
            // empty. ANALYZE refreshes the table's statistics after the insert.
            Execute(string.Format("DROP TABLE IF EXISTS public.{0}; CREATE TABLE public.{0} (gid serial PRIMARY KEY, name varchar(50), created timestamp, " +
                "locked_by varchar(50), geom geometry(Point, 4326)); INSERT INTO public.{0} (name, created, geom) " +
                "SELECT 'p' || i, timestamp '2020-01-01' + (i - 1) * interval '1 day', ST_SetSRID(ST_MakePoint(i, 2 * i), 4326) FROM generate_series(1, @rows) i; ANALYZE public.{0}", name),
                new NpgsqlParameter("rows", rows));
            return Register(name, ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPoint);
        }

        internal static DbFeatureClass CreatePolygonFeatureClass(string name)
        {
            // Two single-part multipolygons: a 4 × 3 rectangle named 'a' and a 2 × 2 square named
            // 'b'.
            Execute(string.Format("DROP TABLE IF EXISTS public.{0}; CREATE TABLE public.{0} (gid serial PRIMARY KEY, name varchar(50), locked_by varchar(50), " +
                "geom geometry(MultiPolygon, 4326)); INSERT INTO public.{0} (name, geom) VALUES " +
                "('a', ST_GeomFromText('MULTIPOLYGON(((0 0,4 0,4 3,0 3,0 0)))', 4326)), ('b', ST_GeomFromText('MULTIPOLYGON(((10 10,12 10,12 12,10 12,10 10)))', 4326)); " +
                "ANALYZE public.{0}", name));
            return Register(name, ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolygon);
        }

        /// <summary>
        /// The feature class as the host opens it: through the add-in's factory helper.
        /// </summary>
        internal static IFeatureClass Open(DbFeatureClass dbFClass)
        {
            // Opens the connection file through the add-in's PostgreSQL workspace factory, wrapped
            // in a plug-in factory.
            IWorkspace workspace = new PlugInWorkspaceFactory(new GISquirrelPgsqlWorkspaceFactory()).OpenFromFile(dbFClass.ConnectionFile.File, 0);
            // Opened by the unqualified name.
            return ((IFeatureWorkspace)workspace).OpenFeatureClass(dbFClass.UnqualifiedName);
        }

        internal static DbFeatureClass Register(string name, ESRI.ArcGIS.Geometry.esriGeometryType geometryType, string idColumn = "gid")
        {
            ConnectionFile connectionFile = ConnectionFile();
            DbBaseClass db = DbFactory.CreateDb(connectionFile);
            db.OpenConnection();
            // What GISquirrelUtilities.CheckMetadataTable does when a connection is made.
            if (!db.HasMetadataTable())
                db.CreateMetadataTable();
            if (!db.HasDomainsTable())
                db.CreateDomainsTable();
            var dbFClass = new DbFeatureClass(connectionFile)
            {
                DataSourceSchema = "public", Name = name, DataSource = name, DataSourceType = DbFeatureClass.DataSourceTypeEnum.Table,
                IdColumn = idColumn, GeometryColumn = "geom", GeometryType = geometryType, SpatialReference = ArcObjectsUtilitiesClass.CreateSpatialReference(4326)
            };
            // A registration left over from an earlier run is removed, so the insert below does
            // not add a duplicate.
            if (db.CountFeatureClass(dbFClass) > 0)
                db.DeleteFeatureClass(name);
            db.InsertFeatureClass(dbFClass);
            // The returned object is read back from the database, not the one built above.
            DbFeatureClass registered = db.DatasetDetails(name);
            db.CloseConnection();
            return registered;
        }
    }
}

/*
 * Checks that need no PostgreSQL server: conversion of ArcObjects polygons and polylines to
 * multi-geometry WKB, naming and parameter rules of the SQL Server layer, and removal of quoted
 * prefixes from feature class names. Geometries are built from WKT with NetTopologySuite and read
 * back the same way. Non-public members are reached through reflection.
 */
using System.Data.SqlClient;
using System.Reflection;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.IO;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class GeometryAndNamesTests
    {
        /// <summary>
        /// Turns WKT into WKB with NetTopologySuite and imports it into the given empty ArcObjects
        /// geometry. The array's first element is passed by ref as the start of the buffer, and the
        /// geometry is then given SRID 4326.
        /// </summary>
        private static IGeometry FromWkt(IGeometry geometry, string wkt)
        {
            byte[] wkb = new WKBWriter().Write(new WKTReader().Read(wkt));
            int size = wkb.Length;
            ((IWkb)geometry).ImportFromWkb(ref size, ref wkb[0]);
            geometry.SpatialReference = ArcObjectsUtilitiesClass.CreateSpatialReference(4326);
            return geometry;
        }

        [Fact]
        public void PolygonsAndPolylinesConvertToMultiWkbKeepingHolesAndParts()
        {
            IGeometry polygon = FromWkt(new PolygonClass(), "POLYGON((0 0,10 0,10 10,0 10,0 0),(2 2,2 4,4 4,4 2,2 2))");
            IGeometry polyline = FromWkt(new PolylineClass(), "MULTILINESTRING((0 0,1 1),(5 5,6 5,7 7))");

            // The expected types are MultiPolygon and MultiLineString: the polygon, with its hole,
            // converts to a multi type.
            var convertedPolygon = new WKBReader().Read(ShapeConversions.ConvertEsriGeometryToWkb(polygon, polygon.SpatialReference));
            var convertedPolyline = new WKBReader().Read(ShapeConversions.ConvertEsriGeometryToWkb(polyline, polyline.SpatialReference));

            Assert.Equal("MultiPolygon", convertedPolygon.GeometryType);
            // 96 = 10 × 10 outer ring - 2 × 2 hole, so the hole survives the conversion.
            Assert.Equal(96, convertedPolygon.Area, 6);
            Assert.Equal("MultiLineString", convertedPolyline.GeometryType);
            // Two parts with 2 + 3 = 5 points.
            Assert.Equal(2, convertedPolyline.NumGeometries);
            Assert.Equal(5, convertedPolyline.NumPoints);
        }

        [Fact]
        public void SqlServerNamesAreBracketQuotedAndParsed()
        {
            // Windows authentication with no user or password; the test opens no connection.
            DbBaseClass db = DbFactory.CreateDb(new ConnectionFile("sqlhost", "gisdb", AuthenticationType.WindowsAuthentication, null, null, DatabaseType.MssqlSpatial));
            string dbName, schema, table;

            db.ParseTableName("gisdb.dbo.Roads", out dbName, out schema, out table);

            Assert.Equal(new[] { "gisdb", "dbo", "Roads" }, new[] { dbName, schema, table });
            Assert.Equal("[dbo].[Roads]", db.QualifyTableName("dbo", "Roads"));
            // With a null table the middle part is left empty, which gives two dots in a row.
            Assert.Equal("[dbo]..[gid]", db.QualifyColumnName("dbo", null, "gid"));
            Assert.Equal("Roads", db.UnquoteIdentifier("[Roads]"));
            // SQL Server parameters carry an @ prefix.
            Assert.Equal("@gid", db.ParameterName("gid"));
        }

        [Fact]
        public void QuotedCatalogAndSchemaPrefixesAreStrippedWhole()
        {
            ConnectionFile connectionFile = PgDatabase.ConnectionFile();
            // Both prefixes are quoted: the database name on Name and the schema on DataSource.
            var dbFClass = new DbFeatureClass(connectionFile) { DataSourceSchema = "public", Name = "\"" + connectionFile.Database + "\".parks", DataSource = "\"public\".parks" };

            Assert.Equal("parks", dbFClass.UnqualifiedName);
            // Setting DataSource also strips its quoted schema prefix, leaving only the table
            // name.
            Assert.Equal("parks", dbFClass.DataSource);
        }

        [Fact]
        public void SqlServerWriteBackNamesTheLastEditorColumnOnce()
        {
            var connectionFile = new ConnectionFile("sqlhost", "gisdb", AuthenticationType.WindowsAuthentication, null, null, DatabaseType.MssqlSpatial);
            DbBaseClass db = DbFactory.CreateDb(connectionFile);
            // The class's own key and geometry columns are gid and geom.
            var dbFClass = new DbFeatureClass(connectionFile) { IdColumn = "gid", GeometryColumn = "geom", SpatialReference = ArcObjectsUtilitiesClass.CreateSpatialReference(4326) };
            IFieldsEdit fields = new FieldsClass();
            foreach (var (name, type) in new[] { ("OBJECTID", esriFieldType.esriFieldTypeOID), ("SHAPE", esriFieldType.esriFieldTypeGeometry), ("LAST_EDITED_BY", esriFieldType.esriFieldTypeString) })
                fields.AddField(new FieldClass { Name = name, Type = type, Length = 50 });
            var workspace = (IFeatureWorkspace)((IName)new InMemoryWorkspaceFactoryClass().Create("", "mssql_writeback", null, 0)).Open();
            IFeature feature = workspace.CreateFeatureClass("edits", fields, null, null, esriFeatureType.esriFTSimple, "SHAPE", null).CreateFeature();
            feature.Shape = FromWkt(new PointClass(), "POINT(1 2)");
            feature.set_Value(2, "someone");
            var parameters = new DbParametersMssql(db, dbFClass);
            // An empty command that the method fills with parameters.
            var command = new SqlCommand();

            // The non-public method is invoked with the command, parameter builder, class and
            // feature, followed by positional flags and nulls.
            db.GetType().GetMethod("AddParametersToFeatureCommand", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(db, new object[] { command, parameters, dbFClass, feature, false, null, null, null, true, false });

            // The OID field gives no column, SHAPE maps to the class's geom column, and
            // LAST_EDITED_BY is named once, which matches the two parameters counted next.
            Assert.Equal("[geom],[LAST_EDITED_BY]", parameters.Fields());
            Assert.Equal(2, command.Parameters.Count);
        }
    }
}

using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Npgsql;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class DbPgsqlTests
    {
        [Fact]
        public void RegisteredFeatureClassIsListedWithItsDetailsAndRemoved()
        {
            DbFeatureClass registered = PgDatabase.CreatePointFeatureClass("db_registered", 3);
            DbBaseClass db = DbFactory.CreateDb(registered.ConnectionFile);

            Assert.Equal("gid", registered.IdColumn);
            Assert.Equal("geom", registered.GeometryColumn);
            Assert.Equal(esriGeometryType.esriGeometryPoint, registered.GeometryType);
            Assert.Equal(4326, registered.SpatialReference.FactoryCode);
            Assert.Equal(DbFeatureClass.DataSourceTypeEnum.Table, registered.DataSourceType);
            Assert.Contains("db_registered", db.DatasetNames());

            db.OpenConnection();
            Assert.Equal(3, db.FeatureCount(registered));
            db.DeleteFeatureClass("db_registered");
            Assert.Equal(0, db.CountFeatureClass(registered));
            db.CloseConnection();
            Assert.DoesNotContain("db_registered", db.DatasetNames());
        }

        [Fact]
        public void DataSourceTypeIsReadAsTableOrView()
        {
            PgDatabase.Execute("DROP VIEW IF EXISTS public.db_kind_view");
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("db_kind", 1);
            PgDatabase.Execute("CREATE VIEW public.db_kind_view AS SELECT * FROM public.db_kind");
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);

            db.OpenConnection();
            Assert.Equal(DbFeatureClass.DataSourceTypeEnum.Table, db.GetDataSourceType(dbFClass));
            dbFClass.DataSource = "db_kind_view";
            Assert.Equal(DbFeatureClass.DataSourceTypeEnum.View, db.GetDataSourceType(dbFClass));
            db.CloseConnection();
        }

        [Fact]
        public void UserDefaultSchemaIsAskedOfTheDatabase()
        {
            // The default search path starts with "$user": a schema named after the user comes first.
            string user = PgDatabase.ConnectionFile().Username;
            PgDatabase.Execute(string.Format("CREATE SCHEMA IF NOT EXISTS \"{0}\"", user));
            try
            {
                Assert.Equal(user, DbFactory.CreateDb(PgDatabase.ConnectionFile()).UserDefaultSchema);
            }
            finally
            {
                PgDatabase.Execute(string.Format("DROP SCHEMA \"{0}\"", user));
            }
        }

        [Fact]
        public void ImportInsertsSourceFieldsUnderTheirNamesNotTheirAliases()
        {
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "OBJECTID", Type = esriFieldType.esriFieldTypeOID });
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass
                { GeometryType = esriGeometryType.esriGeometryPoint, SpatialReference = ArcObjectsUtilitiesClass.CreateSpatialReference(4326) } });
            fields.AddField(new FieldClass { Name = "place_name", AliasName = "Place Name", Type = esriFieldType.esriFieldTypeString, Length = 50 });
            var workspace = (IFeatureWorkspace)((IName)new InMemoryWorkspaceFactoryClass().Create("", "db_import_source", null, 0)).Open();
            IFeatureClass source = workspace.CreateFeatureClass("places", (IFields)fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            IFeature feature = source.CreateFeature();
            feature.Shape = new PointClass { X = 5, Y = 6 };
            feature.set_Value(source.FindField("place_name"), "Main Square");
            feature.Store();
            // The table as the import creates it from the source's field names.
            PgDatabase.Execute("DROP TABLE IF EXISTS public.db_import; CREATE TABLE public.db_import (gid serial PRIMARY KEY, geom geometry(Point, 4326), place_name varchar(50))");
            var dbFClass = new DbFeatureClass(PgDatabase.ConnectionFile())
            {
                DataSourceSchema = "public", Name = "db_import", DataSource = "db_import", IdColumn = "gid", GeometryColumn = "geom",
                GeometryType = esriGeometryType.esriGeometryPoint, SpatialReference = ArcObjectsUtilitiesClass.CreateSpatialReference(4326)
            };
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);

            // As ImportViewModel.ImportLayer inserts each feature.
            db.OpenConnection();
            db.InsertFeature(dbFClass, null, source.GetFeature(1), source.HasOID, null, null, null, false, false);
            db.CloseConnection();

            Assert.Equal(1L, PgDatabase.Execute("SELECT count(*) FROM public.db_import WHERE gid = 1 AND place_name = 'Main Square' AND ST_Equals(geom, ST_SetSRID(ST_MakePoint(5, 6), 4326))"));
        }

        [Fact]
        public void LocksSkipRowsOfOtherUsersAndUnlockFreesOnlyOwnRows()
        {
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("db_locks", 4);
            PgDatabase.Execute("UPDATE public.db_locks SET locked_by = 'someone else' WHERE gid = 1");
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);

            db.OpenConnection();
            Assert.Equal(3, db.LockAllFeatures(dbFClass));
            Assert.Equal(1, db.LockSelectedFeatures(dbFClass, "1,2"));
            db.UnlockUsersFeatures(dbFClass);
            db.CloseConnection();

            Assert.Equal(1L, PgDatabase.Execute("SELECT count(*) FROM public.db_locks WHERE locked_by IS NOT NULL"));
        }

        [Fact]
        public void TableNamesAreParsedLowerCasedAndQuoted()
        {
            DbBaseClass db = DbFactory.CreateDb(PgDatabase.ConnectionFile());
            string dbName, schema, table;

            db.ParseTableName("gis.Public.Roads", out dbName, out schema, out table);

            Assert.Equal(new[] { "gis", "Public", "Roads" }, new[] { dbName, schema, table });
            Assert.Equal("gis.public.roads", db.FormatTableName("gis.Public.Roads"));
            Assert.Equal("\"public\".\"roads\"", db.QualifyTableName("public", "roads"));
            Assert.Equal("\"public\".\"roads\".\"gid\"", db.QualifyColumnName("public", "roads", "gid"));
            Assert.Equal("roads", db.UnquoteIdentifier("\"roads\""));
        }

        [Fact]
        public void DomainsTableAcceptsCodedAndRangeRowsOfItsOwnTypes()
        {
            PgDatabase.CreatePointFeatureClass("db_domains", 1);

            PgDatabase.Execute("DELETE FROM public.arcsquirreldomains WHERE fcname = 'db_domains'; " +
                "INSERT INTO public.arcsquirreldomains (fcname, columnname, domaintype, lutschema, lutname, splitpolicy, mergepolicy) VALUES ('db_domains', 'name', @coded, 'public', 'lut_name', 'esriSPTDuplicate', 'esriMPTDefaultValue'); " +
                "INSERT INTO public.arcsquirreldomains (fcname, columnname, domaintype, minvalue, maxvalue, splitpolicy, mergepolicy) VALUES ('db_domains', 'gid', @range, 1, 10, 'esriSPTDuplicate', 'esriMPTDefaultValue')",
                new NpgsqlParameter("coded", "esriDTCodedValue"), new NpgsqlParameter("range", "esriDTRange"));
            Assert.Throws<PostgresException>(() => PgDatabase.Execute(
                "INSERT INTO public.arcsquirreldomains (fcname, columnname, domaintype, minvalue, maxvalue, splitpolicy, mergepolicy) VALUES ('db_domains', 'created', 'esriDTRange', 10, 1, 'esriSPTDuplicate', 'esriMPTDefaultValue')"));
        }
    }
}

/*
 * Integration tests that run the add-in's PostgreSQL database layer against a live PostGIS
 * database. Each test builds its own tables through PgDatabase, which drops and recreates them, so
 * a test does not depend on data left by another. The layer object comes from DbFactory.CreateDb
 * for a connection file. Calls that query tables sit between OpenConnection and CloseConnection.
 * Results are checked either from returned values or with plain SQL through PgDatabase.Execute,
 * which runs on a separate short-lived connection, so the checks see only what the layer has
 * committed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Threading;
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
            // The returned object is what DatasetDetails read back after registration, so the
            // asserts below check that the metadata round-trip keeps key, geometry column,
            // geometry type, SRID and source type.
            DbFeatureClass registered = PgDatabase.CreatePointFeatureClass("db_registered", 3);
            DbBaseClass db = DbFactory.CreateDb(registered.ConnectionFile);

            Assert.Equal("gid", registered.IdColumn);
            Assert.Equal("geom", registered.GeometryColumn);
            Assert.Equal(esriGeometryType.esriGeometryPoint, registered.GeometryType);
            Assert.Equal(4326, registered.SpatialReference.FactoryCode);
            Assert.Equal(DbFeatureClass.DataSourceTypeEnum.Table, registered.DataSourceType);
            Assert.Contains("db_registered", db.DatasetNames());

            db.OpenConnection();
            // Counts the three rows inserted by CreatePointFeatureClass.
            Assert.Equal(3, db.FeatureCount(registered));
            db.DeleteFeatureClass("db_registered");
            // Once the class is deleted, it has no registration left, and DatasetNames stops
            // listing it, even when called after the connection is closed.
            Assert.Equal(0, db.CountFeatureClass(registered));
            db.CloseConnection();
            Assert.DoesNotContain("db_registered", db.DatasetNames());
        }

        [Fact]
        public void DataSourceTypeIsReadAsTableOrView()
        {
            // The view goes first because PostgreSQL refuses DROP TABLE on a table that a view
            // still depends on, and CreatePointFeatureClass drops db_kind.
            PgDatabase.Execute("DROP VIEW IF EXISTS public.db_kind_view");
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("db_kind", 1);
            PgDatabase.Execute("CREATE VIEW public.db_kind_view AS SELECT * FROM public.db_kind");
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);

            db.OpenConnection();
            Assert.Equal(DbFeatureClass.DataSourceTypeEnum.Table, db.GetDataSourceType(dbFClass));
            // Only DataSource changes, so the second answer shows that GetDataSourceType looks at
            // the relation named by DataSource.
            dbFClass.DataSource = "db_kind_view";
            Assert.Equal(DbFeatureClass.DataSourceTypeEnum.View, db.GetDataSourceType(dbFClass));
            db.CloseConnection();
        }

        [Fact]
        public void UserDefaultSchemaIsAskedOfTheDatabase()
        {
            // The default search path starts with "$user": a schema named after the user comes first.
            string user = PgDatabase.ConnectionFile().Username;
            // Quoting keeps the user name's exact case as the schema name, so it matches the
            // "$user" entry.
            PgDatabase.Execute(string.Format("CREATE SCHEMA IF NOT EXISTS \"{0}\"", user));
            try
            {
                Assert.Equal(user, DbFactory.CreateDb(PgDatabase.ConnectionFile()).UserDefaultSchema);
            }
            finally
            {
                // Dropped in finally so that a leftover user schema cannot come first on the
                // search path for later tests.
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
            // The alias differs from the name and contains a space, so an insert that used the
            // alias would name a column the target table does not have.
            fields.AddField(new FieldClass { Name = "place_name", AliasName = "Place Name", Type = esriFieldType.esriFieldTypeString, Length = 50 });
            // An in-memory workspace gives a source feature class without any database.
            var workspace = (IFeatureWorkspace)((IName)new InMemoryWorkspaceFactoryClass().Create("", "db_import_source", null, 0)).Open();
            IFeatureClass source = workspace.CreateFeatureClass("places", (IFields)fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            IFeature feature = source.CreateFeature();
            feature.Shape = new PointClass { X = 5, Y = 6 };
            feature.set_Value(source.FindField("place_name"), "Main Square");
            // This is the first feature stored in a new class, and the test reads it back as OID
            // 1.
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

            // One row must hold the source's place_name value under the column place_name and the
            // point (5, 6) in SRID 4326.
            Assert.Equal(1L, PgDatabase.Execute("SELECT count(*) FROM public.db_import WHERE gid = 1 AND place_name = 'Main Square' AND ST_Equals(geom, ST_SetSRID(ST_MakePoint(5, 6), 4326))"));
        }

        [Fact]
        public void LocksSkipRowsOfOtherUsersAndUnlockFreesOnlyOwnRows()
        {
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("db_locks", 4);
            // Row 1 is marked as locked by another user before this connection takes any lock.
            PgDatabase.Execute("UPDATE public.db_locks SET locked_by = 'someone else' WHERE gid = 1");
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);

            db.OpenConnection();
            // Rows 2, 3 and 4 are locked; row 1 is skipped, so 3 is returned.
            Assert.Equal(3, db.LockAllFeatures(dbFClass));
            // Of ids 1 and 2, only row 2 is not held by someone else, so 1 is returned, even
            // though this user already locked row 2 above.
            Assert.Equal(1, db.LockSelectedFeatures(dbFClass, "1,2"));
            // Unlocking frees rows 2 to 4 only, which leaves row 1 as the single locked row
            // counted below.
            db.UnlockUsersFeatures(dbFClass);
            db.CloseConnection();

            Assert.Equal(1L, PgDatabase.Execute("SELECT count(*) FROM public.db_locks WHERE locked_by IS NOT NULL"));
        }

        [Fact]
        public void TableNamesAreParsedLowerCasedAndQuoted()
        {
            DbBaseClass db = DbFactory.CreateDb(PgDatabase.ConnectionFile());
            string dbName, schema, table;

            // Parsing keeps the original case of each of the three dotted parts.
            db.ParseTableName("gis.Public.Roads", out dbName, out schema, out table);

            Assert.Equal(new[] { "gis", "Public", "Roads" }, new[] { dbName, schema, table });
            // Formatting lower-cases the whole dotted name, while qualifying wraps each part in
            // double quotes and unquoting strips them.
            Assert.Equal("gis.public.roads", db.FormatTableName("gis.Public.Roads"));
            Assert.Equal("\"public\".\"roads\"", db.QualifyTableName("public", "roads"));
            Assert.Equal("\"public\".\"roads\".\"gid\"", db.QualifyColumnName("public", "roads", "gid"));
            Assert.Equal("roads", db.UnquoteIdentifier("\"roads\""));
        }

        [Fact]
        public void DomainsTableAcceptsCodedAndRangeRowsOfItsOwnTypes()
        {
            // Registering this class also creates the domains table if it is missing.
            PgDatabase.CreatePointFeatureClass("db_domains", 1);

            // Earlier rows for this class are deleted first, so repeated runs do not pile up
            // duplicates. A coded-value row names a lookup table, and a range row gives a minimum
            // and a maximum.
            PgDatabase.Execute("DELETE FROM public.arcsquirreldomains WHERE fcname = 'db_domains'; " +
                "INSERT INTO public.arcsquirreldomains (fcname, columnname, domaintype, lutschema, lutname, splitpolicy, mergepolicy) VALUES ('db_domains', 'name', @coded, 'public', 'lut_name', 'esriSPTDuplicate', 'esriMPTDefaultValue'); " +
                "INSERT INTO public.arcsquirreldomains (fcname, columnname, domaintype, minvalue, maxvalue, splitpolicy, mergepolicy) VALUES ('db_domains', 'gid', @range, 1, 10, 'esriSPTDuplicate', 'esriMPTDefaultValue')",
                new NpgsqlParameter("coded", "esriDTCodedValue"), new NpgsqlParameter("range", "esriDTRange"));
            // A range whose minimum of 10 is above its maximum of 1 is rejected by the database
            // itself, which raises PostgresException.
            Assert.Throws<PostgresException>(() => PgDatabase.Execute(
                "INSERT INTO public.arcsquirreldomains (fcname, columnname, domaintype, minvalue, maxvalue, splitpolicy, mergepolicy) VALUES ('db_domains', 'created', 'esriDTRange', 10, 1, 'esriSPTDuplicate', 'esriMPTDefaultValue')"));
        }

        [Fact]
        public void UpdateFeatureOnItsOwnCommitsAnInsertAndReportsAFailedUpdate()
        {
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("db_update", 2);
            // A second registered table serves as the source of the feature, opened the way the
            // host opens it.
            IFeatureClass featureClass = PgDatabase.Open(PgDatabase.CreatePointFeatureClass("db_update_source", 5));
            IFeature feature = featureClass.GetFeature(5);
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);

            db.OpenConnection();
            // No row 5: the feature is inserted, in the transaction the method begins itself.
            db.UpdateFeature(dbFClass, null, 5, feature, null, null, false, false);
            // Sixty characters exceed the varchar(50) name column, so the next update must fail.
            feature.set_Value(featureClass.FindField("name"), new string('x', 60));
            Assert.ThrowsAny<Exception>(() => db.UpdateFeature(dbFClass, null, 1, feature, null, null, false, false));
            db.CloseConnection();

            // 3 = the 2 original rows + the inserted row 5. The insert stays committed even after
            // the failed update, and the failed update adds nothing.
            Assert.Equal(3L, PgDatabase.Execute("SELECT count(*) FROM public.db_update"));
        }

        [Fact]
        public void BigintColumnIsReadWithoutLosingDigits()
        {
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("db_bigint", 1);
            PgDatabase.Execute("ALTER TABLE public.db_bigint ADD COLUMN visits bigint; UPDATE public.db_bigint SET visits = 123456789");
            IFeatureClass featureClass = PgDatabase.Open(dbFClass);

            // The bigint value comes back as a double that still holds all nine digits.
            Assert.Equal(123456789.0, featureClass.GetFeature(1).get_Value(featureClass.FindField("visits")));
        }

        [Fact]
        public void DefaultsAreReadAndWrittenAlikeUnderACommaDecimalCulture()
        {
            // With zero rows, generate_series yields nothing and the table starts empty, so the
            // final count sees only the row inserted there.
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("db_defaults", 0);
            PgDatabase.Execute("ALTER TABLE public.db_defaults ADD COLUMN ratio float8 DEFAULT 2.5");
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 2.5 as "2,5". Reading the default and building SQL for new defaults
            // must not pick up that comma.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                IFeatureClass featureClass = PgDatabase.Open(dbFClass);
                // The column default written as 2.5 in SQL must be read back as 2.5 under the
                // comma culture.
                Assert.Equal(2.5, featureClass.Fields.get_Field(featureClass.FindField("ratio")).DefaultValue);
                // SetColumnDefault only returns the SQL statement; Execute runs it.
                PgDatabase.Execute(db.SetColumnDefault("public", "db_defaults", new FieldClass { Name = "ratio", Type = esriFieldType.esriFieldTypeDouble, DefaultValue = 1.5 }));
                PgDatabase.Execute(db.SetColumnDefault("public", "db_defaults", new FieldClass { Name = "created", Type = esriFieldType.esriFieldTypeDate, DefaultValue = new DateTime(2020, 1, 2) }));
            }
            finally
            {
                // The thread's culture is restored even if an assert fails, so later tests on this
                // thread keep their own culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // The insert gives only name, so ratio and created take the defaults set above. The
            // single match shows that both were written as 1.5 and 2020-01-02.
            Assert.Equal(1L, PgDatabase.Execute("INSERT INTO public.db_defaults (name) VALUES ('d'); SELECT count(*) FROM public.db_defaults WHERE ratio = 1.5 AND created = '2020-01-02'"));
        }

        [Fact]
        public void UpperCaseKeyColumnIsQuotedWhenReadingByIdAndResettingItsSequence()
        {
            // "GID" is quoted and so keeps its upper case; unquoted it would fold to gid, which
            // does not exist. Row 7 is inserted with an explicit key, so the serial sequence is
            // not advanced.
            PgDatabase.Execute("DROP TABLE IF EXISTS public.db_upper; CREATE TABLE public.db_upper (\"GID\" serial PRIMARY KEY, name varchar(50), locked_by varchar(50), geom geometry(Point, 4326)); " +
                "INSERT INTO public.db_upper (\"GID\", name, geom) VALUES (7, 'a', ST_SetSRID(ST_MakePoint(1, 2), 4326))");
            DbFeatureClass dbFClass = PgDatabase.Register("db_upper", esriGeometryType.esriGeometryPoint, "GID");
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);

            // Reading by id 7 only works if the key column is quoted in the query.
            Assert.Equal("a", PgDatabase.Open(dbFClass).GetFeature(7).get_Value(2));
            db.OpenConnection();
            // Resetting the sequence moves it past the highest key, 7.
            db.AutoIncrementPk(dbFClass, false);
            db.CloseConnection();
            // The next generated key is 8 = 7 + 1, which shows that the sequence of the quoted
            // column was reset.
            Assert.Equal(8, PgDatabase.Execute("INSERT INTO public.db_upper (name) VALUES ('b') RETURNING \"GID\""));
        }

        [Fact]
        public void RowSetSridKeepsTheOpenConnectionUsableAndNeedsNoGeometryColumn()
        {
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("db_rowset", 3);
            DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);
            string geometryColumn = "geom", unknownColumn = null;

            db.OpenConnection();
            // With the geometry column named, the SRID is read from that column.
            Assert.Equal(4326, db.RowSetSrid("SELECT gid, geom FROM public.db_rowset", ref geometryColumn));
            // Without a known column the geometry is looked for in the text columns.
            Assert.Equal(4326, db.RowSetSrid("SELECT gid, geom::text FROM public.db_rowset", ref unknownColumn));
            // The same connection still answers a plain query after both SRID reads.
            Assert.Equal(3, db.FeatureCount(dbFClass));
            db.CloseConnection();
        }

        [Fact]
        public void SpatialTablesOfAViewOnTwoViewsAreFound()
        {
            // The views are dropped before CreatePointFeatureClass drops and recreates the base
            // table they depend on.
            PgDatabase.Execute("DROP VIEW IF EXISTS public.db_vab, public.db_va, public.db_vb");
            PgDatabase.CreatePointFeatureClass("db_vbase", 1);
            // db_vab joins two views that both select from db_vbase, so the base table can only be
            // found by going down two levels of views.
            PgDatabase.Execute("CREATE VIEW public.db_va AS SELECT gid, geom FROM public.db_vbase; CREATE VIEW public.db_vb AS SELECT gid, geom FROM public.db_vbase; " +
                "CREATE VIEW public.db_vab AS SELECT a.gid, a.geom, b.geom AS geom_b FROM public.db_va a JOIN public.db_vb b ON a.gid = b.gid");
            var view = new DbFeatureClass(PgDatabase.ConnectionFile()) { DataSourceSchema = "public", DataSource = "db_vab" };
            // The method is not public and is reached through reflection. The parameter types are
            // given to pick this exact overload.
            MethodInfo method = typeof(DbPgsql).GetMethod("GetViewSpatialTables", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(DbFeatureClass), typeof(IDbCommand) }, null);

            // A null command is passed, and no connection is opened first.
            var tables = (List<TableInfo>)method.Invoke(DbFactory.CreateDb(view.ConnectionFile), new object[] { view, null });

            Assert.Contains(tables, t => t.TableName == "db_vbase");
        }

        [Fact]
        public void ViewStatementsWithOrReplaceOrAQuotedNameAreCreated()
        {
            PgDatabase.Execute("DROP VIEW IF EXISTS public.db_view_replace, public.\"db view\"");
            PgDatabase.CreatePointFeatureClass("db_viewsrc", 1);
            DbBaseClass db = DbFactory.CreateDb(PgDatabase.ConnectionFile());

            db.OpenConnection();
            // Both statements, one with OR REPLACE and one with a name that must be quoted because
            // it contains a space, must give an empty result.
            Assert.Equal("", db.CreateView("CREATE OR REPLACE VIEW public.db_view_replace AS SELECT gid, geom FROM public.db_viewsrc", "public", "db_view_replace"));
            Assert.Equal("", db.CreateView("CREATE VIEW public.\"db view\" AS SELECT gid, geom FROM public.db_viewsrc", "public", "db view"));
            db.CloseConnection();
        }

        [Fact]
        public void DomainsTriggerFunctionWithoutReturnIsRecreatedUnderItsTrigger()
        {
            // Registering a class makes sure the domains table and its trigger exist.
            PgDatabase.CreatePointFeatureClass("db_trigger", 1);
            // Shared tail that selects the non-internal trigger on the domains table.
            const string trigger = " FROM pg_trigger WHERE tgrelid = 'public.arcsquirreldomains'::regclass AND NOT tgisinternal";
            // The trigger's function is replaced by one whose body has no RETURN.
            PgDatabase.Execute("DO $$DECLARE f text; BEGIN SELECT tgfoid::regproc::text INTO f" + trigger +
                "; EXECUTE 'CREATE OR REPLACE FUNCTION ' || f || '() RETURNS trigger AS ''BEGIN END'' LANGUAGE plpgsql'; END$$");
            DbBaseClass db = DbFactory.CreateDb(PgDatabase.ConnectionFile());

            // Opening a connection brings the domains table up to date.
            db.OpenConnection();
            // Closed at once: opening alone is what this test checks.
            db.CloseConnection();

            // The function was recreated with a body that returns OLD.
            Assert.Contains("RETURN OLD;", (string)PgDatabase.Execute("SELECT pg_get_functiondef(tgfoid)" + trigger));
        }
    }
}

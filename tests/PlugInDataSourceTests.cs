/*
 * Tests run the PostgreSQL side of the plug-in data source against a live database. Each test
 * first makes its own uniquely named table through the PgDatabase helpers. Most tests then open
 * the table in one of two ways: as an ArcObjects feature class through the plug-in workspace
 * factory, or directly through the plug-in dataset and cursor helper interfaces. The checks cover
 * recognising connection files, listing datasets, schema, extent and count, fetching rows,
 * releasing connections after a failed query, retrying a failed extent read, the evaluation row
 * limit and writing metadata.
 */
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Npgsql;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class PlugInDataSourceTests
    {
        [Fact]
        public void FactoriesTakeOnlyConnectionFilesOfTheirDatabaseTypes()
        {
            string pgFile = PgDatabase.ConnectionFile().File;
            // The copy has the same contents under another extension, so rejecting it shows that
            // the file name counts, not only what the file holds.
            string otherFile = System.IO.Path.ChangeExtension(pgFile, ".xml");
            System.IO.File.Copy(pgFile, otherFile);

            Assert.True(new GISquirrelPgsqlWorkspaceFactory().IsWorkspace(pgFile));
            // The same PostgreSQL file must be refused by the factory for the other database type.
            Assert.False(new GISquirrelMssqlWorkspaceFactory().IsWorkspace(pgFile));
            Assert.False(new GISquirrelPgsqlWorkspaceFactory().IsWorkspace(otherFile));
        }

        [Fact]
        public void WorkspaceListsRegisteredFeatureClasses()
        {
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("pi_listed", 1);
            // Wrapping the plug-in factory in PlugInWorkspaceFactory gives the generic IWorkspace
            // that ArcGIS sees; the 0 is the window handle argument of OpenFromFile.
            IWorkspace workspace = new PlugInWorkspaceFactory(new GISquirrelPgsqlWorkspaceFactory()).OpenFromFile(dbFClass.ConnectionFile.File, 0);

            var datasets = new List<IDataset>();
            IEnumDataset enumDataset = workspace.get_Datasets(esriDatasetType.esriDTAny);
            // The enumerator signals its end by returning null.
            for (IDataset dataset = enumDataset.Next(); dataset != null; dataset = enumDataset.Next())
                datasets.Add(dataset);

            // Single fails on zero matches and also on duplicates, so the class must be listed
            // exactly once.
            IDataset listed = datasets.Single(d => d.Name == dbFClass.Name);
            Assert.Equal("GIS Squirrel PostGIS Feature Class", listed.Category);
        }

        [Fact]
        public void PointAndPolygonFeatureClassesHaveFieldsExtentAndCount()
        {
            IFeatureClass points = PgDatabase.Open(PgDatabase.CreatePointFeatureClass("pi_points", 3));
            IFeatureClass polygons = PgDatabase.Open(PgDatabase.CreatePolygonFeatureClass("pi_polygons"));

            // The field order is checked exactly, with the key and shape fields before the
            // attribute columns.
            Assert.Equal(new[] { "gid", "Shape", "name", "created", "locked_by" }, Enumerable.Range(0, points.Fields.FieldCount).Select(i => points.Fields.get_Field(i).Name));
            Assert.Equal(esriFieldType.esriFieldTypeDate, points.Fields.get_Field(points.FindField("created")).Type);
            Assert.Equal(esriGeometryType.esriGeometryPoint, points.ShapeType);
            // The extent comes from three points, ending with (3, 6) as checked below, which gives
            // 1..3 in X and 2..6 in Y.
            Assert.Equal(new[] { 1.0, 2, 3, 6 }, Extent(points));
            Assert.Equal(3, points.FeatureCount(null));

            Assert.Equal(esriGeometryType.esriGeometryPolygon, polygons.ShapeType);
            Assert.Equal(new[] { 0.0, 0, 12, 12 }, Extent(polygons));
            Assert.Equal(2, polygons.FeatureCount(null));
            // The last argument is the precision: the area is compared to 6 decimal places.
            Assert.Equal(12, ((IArea)polygons.GetFeature(1).Shape).Area, 6);
        }

        /// <summary>
        /// The corners are returned as XMin, YMin, XMax, YMax so that a whole extent can be
        /// compared as one array.
        /// </summary>
        private static double[] Extent(IFeatureClass featureClass)
        {
            IEnvelope extent = ((IGeoDataset)featureClass).Extent;
            return new[] { extent.XMin, extent.YMin, extent.XMax, extent.YMax };
        }

        [Fact]
        public void FeaturesAreFetchedAllByIdByEnvelopeAndWithWhereClause()
        {
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("pi_fetch", 5);
            IFeatureClass featureClass = PgDatabase.Open(dbFClass);
            IQueryFilter filter = new QueryFilterClass();
            // The time of day counts: a plain date literal would cut it off and also match row 4.
            filter.WhereClause = "name = 'p2' OR created >= date '2020-01-04 12:00:00'";

            // Ids sorts the OIDs, so the cursor may return rows in any order.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Ids(featureClass.Search(null, false)));
            Assert.Equal(new[] { 2, 5 }, Ids(featureClass.Search(filter, false)));
            Assert.Equal(2, featureClass.FeatureCount(filter));
            IFeature third = featureClass.GetFeature(3);
            Assert.Equal("p3", third.get_Value(featureClass.FindField("name")));
            Assert.Equal(new[] { 3.0, 6 }, new[] { ((IPoint)third.Shape).X, ((IPoint)third.Shape).Y });

            // This bypasses the ArcObjects wrapper and calls the plug-in dataset helper directly,
            // opened by the unqualified table name.
            IPlugInDatasetHelper dataset = new GISquirrelPgsqlWorkspaceFactory().OpenWorkspace(dbFClass.ConnectionFile.File).OpenDataset(dbFClass.UnqualifiedName);
            IEnvelope envelope = new EnvelopeClass();
            envelope.PutCoords(1.5, 0, 3.5, 100);
            envelope.SpatialReference = ((IGeoDataset)featureClass).SpatialReference;
            // The arguments are class index 0, no strict search, no where clause and a field map
            // of every field. The X range 1.5..3.5 holds only the points with X 2 and 3, so ids 2
            // and 3 are expected.
            IPlugInCursorHelper cursor = dataset.FetchByEnvelope(0, envelope, false, null, Enumerable.Range(0, featureClass.Fields.FieldCount).ToArray());
            var ids = new List<int>();
            while (!cursor.IsFinished())
            {
                // QueryValues fills the reused feature with the current row and returns that row's
                // OID.
                ids.Add(cursor.QueryValues(third));
                try
                {
                    // Moving past the last row may throw CursorEndException. The test swallows it
                    // and lets IsFinished end the loop.
                    cursor.NextRecord();
                }
                catch (CursorEndException)
                {
                }
            }
            Assert.Equal(new[] { 2, 3 }, ids.OrderBy(i => i));
        }

        [Fact]
        public void EachShapeIsReadIntoTheGeometryPassed()
        {
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("pi_shapes", 2);
            IPlugInDatasetHelper dataset = new GISquirrelPgsqlWorkspaceFactory().OpenWorkspace(dbFClass.ConnectionFile.File).OpenDataset(dbFClass.UnqualifiedName);
            // The cursor starts on the first record, so QueryShape can be called before any
            // NextRecord.
            IPlugInCursorHelper cursor = dataset.FetchAll(0, null, Enumerable.Range(0, dataset.get_Fields(0).FieldCount).ToArray());
            // Two separate points show that each read fills the geometry passed in, rather than
            // one shared object.
            IPoint first = new PointClass(), second = new PointClass();

            cursor.QueryShape(first);
            cursor.NextRecord();
            cursor.QueryShape(second);

            Assert.Equal(new[] { 1.0, 2 }, new[] { first.X, second.X }.OrderBy(x => x));
        }

        [Fact]
        public void AFailingQueryIsReportedAndItsConnectionClosed()
        {
            IFeatureClass featureClass = PgDatabase.Open(PgDatabase.CreatePointFeatureClass("pi_failing", 1));
            IQueryFilter filter = new QueryFilterClass();
            filter.WhereClause = "nosuchcolumn = 1";
            // Clearing the pools keeps idle pooled connections out of the baseline session count.
            NpgsqlConnection.ClearAllPools();
            object sessions = Sessions();

            // The bad column makes Search itself throw the server's error.
            Assert.Throws<PostgresException>(() => featureClass.Search(filter, false));
            // With the pools cleared again, an equal count means the failed query left no
            // connection open.
            NpgsqlConnection.ClearAllPools();
            Assert.Equal(sessions, Sessions());
        }

        /// <summary>
        /// The count is compared as a boxed object. Both readings go through the same helper, so
        /// they have the same type.
        /// </summary>
        private static object Sessions()
        {
            return PgDatabase.Execute("SELECT count(*) FROM pg_stat_activity WHERE datname = current_database()");
        }

        [Fact]
        public void ExtentIsReadAgainAfterAFailedRead()
        {
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("pi_extent", 3);
            IPlugInDatasetHelper dataset = new GISquirrelDataset(dbFClass);
            int port = dbFClass.ConnectionFile.Port;
            // The port is changed on the connection file object the dataset was built from. Port 1
            // makes the extent read fail.
            dbFClass.ConnectionFile.Port = 1;
            Assert.ThrowsAny<System.Exception>(() => dataset.Bounds);
            dbFClass.ConnectionFile.Port = port;

            // This read succeeds only if the failed attempt was not kept as the extent.
            IEnvelope extent = dataset.Bounds;

            Assert.Equal(new[] { 1.0, 2, 3, 6 }, new[] { extent.XMin, extent.YMin, extent.XMax, extent.YMax });
        }

        [Fact]
        public void EvaluationModeLimitsTheRowsFetched()
        {
            // Creating 20 rows more than the limit shows that the search stops at the limit
            // instead of returning every row.
            IFeatureClass featureClass = PgDatabase.Open(PgDatabase.CreatePointFeatureClass("pi_limit", Licence.Instance.EvaluationLimitRecords + 20));

            Assert.Equal(Licence.Instance.EvaluationLimitRecords, Ids(featureClass.Search(null, false)).Length);
        }

        /// <summary>
        /// Reads the cursor until NextFeature returns null, then sorts the OIDs so comparisons do
        /// not depend on fetch order.
        /// </summary>
        private static int[] Ids(IFeatureCursor cursor)
        {
            var ids = new List<int>();
            for (IFeature feature = cursor.NextFeature(); feature != null; feature = cursor.NextFeature())
                ids.Add(feature.OID);
            return ids.OrderBy(i => i).ToArray();
        }

        [Fact]
        public void MetadataIsWrittenToTheFeatureClassRow()
        {
            DbFeatureClass dbFClass = PgDatabase.CreatePointFeatureClass("pi_metadata", 1);
            IXmlPropertySet2 metadata = new XmlPropertySetClass();
            metadata.SetXml("<metadata><title>Parks</title></metadata>");

            ((IPlugInMetadata)new GISquirrelPgsqlWorkspaceFactory().OpenWorkspace(dbFClass.ConnectionFile.File)).set_Metadata(dbFClass.Name, (IPropertySet)metadata);

            // The metadata column is cast to text, and the XML passed in must appear in the row
            // whose fcname is the table's name.
            Assert.Contains("<title>Parks</title>", (string)PgDatabase.Execute("SELECT metadata::text FROM public.arcsquirrelmetadata WHERE fcname = 'pi_metadata'"));
        }
    }
}

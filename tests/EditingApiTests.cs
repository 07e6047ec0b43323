/*
 * End-to-end tests of editing sessions run through the extension inside a Host. StartEditingLayer
 * locks the layer's database rows and hands back edit layers. Edits go through the edit layer's
 * workspace, and StopEditing either writes them and releases the locks or drops them. Every
 * outcome is checked with direct SQL on the table. Some tests also check refusals: a second
 * session, an elapsed evaluation period, and the state of the Stop Editing command.
 */
using System;
using System.Globalization;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class EditingApiTests
    {
        /// <summary>
        /// count(*) is a PostgreSQL bigint, so the scalar is unboxed as long.
        /// </summary>
        private static long Count(string sql)
        {
            return (long)PgDatabase.Execute(sql);
        }

        /// <summary>
        /// Starts editing the named layer, fails the test with the joined error messages if that is
        /// refused, and returns the edit layers.
        /// </summary>
        private static IGeoFeatureLayer[] Start(Host host, string name, string[] errors = null)
        {
            IGeoFeatureLayer[] originalLayers = null, editLayers = null;
            Assert.True(host.Extension.StartEditingLayer(name, ref originalLayers, ref editLayers, ref errors, true), string.Join("; ", errors));
            return editLayers;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SavedSessionWritesInsertsUpdatesAndDeletesAndUnlocks(bool bulkUpdate)
        {
            // A global setting, run once with bulk update and once without, so that both save
            // paths must give the same table.
            Properties.Settings.Default.UseBulkUpdate = bulkUpdate;
            var host = new Host();
            IGeoFeatureLayer layer = host.AddLayer(PgDatabase.Open(PgDatabase.CreatePointFeatureClass("ed_saved", 3)), "ed_saved");

            IFeatureClass editClass = Start(host, "ed_saved")[0].FeatureClass;
            // Starting the session locks all three rows.
            Assert.Equal(3, Count("SELECT count(*) FROM public.ed_saved WHERE locked_by IS NOT NULL"));
            var workspaceEdit = (IWorkspaceEdit)((IDataset)editClass).Workspace;
            // The four edits share one edit operation in the edit workspace.
            workspaceEdit.StartEditOperation();
            IFeature moved = editClass.GetFeature(1);
            IPoint point = new PointClass();
            point.X = 100;
            point.Y = 200;
            moved.Shape = point;
            moved.Store();
            IFeature renamed = editClass.GetFeature(2);
            renamed.set_Value(editClass.FindField("name"), "renamed");
            renamed.Store();
            editClass.GetFeature(3).Delete();
            IFeature inserted = editClass.CreateFeature();
            inserted.Shape = point;
            inserted.set_Value(editClass.FindField("name"), "inserted");
            inserted.Store();
            workspaceEdit.StopEditOperation();
            string[] errors = null;
            // Saving writes the operation's edits to PostgreSQL.
            Assert.True(host.Extension.StopEditing(true, ref errors), string.Join("; ", errors));

            Assert.Equal(1, Count("SELECT count(*) FROM public.ed_saved WHERE gid = 1 AND ST_Equals(geom, ST_SetSRID(ST_MakePoint(100, 200), 4326))"));
            Assert.Equal(1, Count("SELECT count(*) FROM public.ed_saved WHERE gid = 2 AND name = 'renamed'"));
            Assert.Equal(0, Count("SELECT count(*) FROM public.ed_saved WHERE gid = 3"));
            // The new row gets a key from the sequence, so it is only known to be above 3.
            Assert.Equal(1, Count("SELECT count(*) FROM public.ed_saved WHERE gid > 3 AND name = 'inserted'"));
            // Saving also releases every lock taken at start.
            Assert.Equal(0, Count("SELECT count(*) FROM public.ed_saved WHERE locked_by IS NOT NULL"));
            // The original layer object is back as the map's only layer.
            Assert.Same(layer, host.Map.get_Layer(0));
            Assert.Equal(1, host.Map.LayerCount);
        }

        [Fact]
        public void UnsavedSessionLeavesTheTableAsItWas()
        {
            var host = new Host();
            host.AddLayer(PgDatabase.Open(PgDatabase.CreatePointFeatureClass("ed_unsaved", 2)), "ed_unsaved");

            IFeatureClass editClass = Start(host, "ed_unsaved")[0].FeatureClass;
            editClass.GetFeature(1).Delete();
            string[] errors = null;
            Assert.True(host.Extension.StopEditing(false, ref errors), string.Join("; ", errors));

            // The deletion was dropped and both rows are unlocked.
            Assert.Equal(2, Count("SELECT count(*) FROM public.ed_unsaved WHERE locked_by IS NULL"));
        }

        [Fact]
        public void SecondStartWhileEditingIsRefusedAndStopEditingFollowsTheSession()
        {
            var host = new Host();
            host.AddLayer(PgDatabase.Open(PgDatabase.CreatePointFeatureClass("ed_twice", 1)), "ed_twice");
            var stopEditing = new StopEditing();
            // The command is created against the host application so that it can follow the
            // extension's session state.
            stopEditing.OnCreate(host.Application);
            Assert.False(stopEditing.Enabled);

            Start(host, "ed_twice");
            Assert.True(stopEditing.Enabled);
            IGeoFeatureLayer[] originalLayers = null, editLayers = null;
            string[] errors = null;
            // A second start on the same layer is refused while a session is running.
            Assert.False(host.Extension.StartEditingLayer("ed_twice", ref originalLayers, ref editLayers, ref errors, true));
            Assert.Equal(new[] { "An editing session is already running." }, errors);

            Assert.True(host.Extension.StopEditing(false, ref errors));
            Assert.False(stopEditing.Enabled);
            // With no session left, stopping again returns false.
            Assert.False(host.Extension.StopEditing(false, ref errors));
        }

        [Fact]
        public void BlankLayerNameEditsEveryAddInLayer()
        {
            var host = new Host();
            host.AddLayer(PgDatabase.Open(PgDatabase.CreatePointFeatureClass("ed_blank_a", 1)), "ed_blank_a");
            host.AddLayer(PgDatabase.Open(PgDatabase.CreatePointFeatureClass("ed_blank_b", 1)), "ed_blank_b");

            // An empty layer name starts editing on both layers at once, giving two edit layers.
            Assert.Equal(2, Start(host, "").Length);
            string[] errors = null;
            Assert.True(host.Extension.StopEditing(false, ref errors), string.Join("; ", errors));
        }

        [Fact]
        public void StartAfterTheEvaluationPeriodIsRefused()
        {
            var host = new Host();
            host.AddLayer(PgDatabase.Open(PgDatabase.CreatePointFeatureClass("ed_expired", 1)), "ed_expired");
            IGeoFeatureLayer[] originalLayers = null, editLayers = null;
            string[] errors = null;
            AppSettings settings = AppSettings.Instance(AppSettings.Config.SharedFile);
            // The stored value is kept so that the finally block can put it back.
            string start = settings.GetSetting("EvaluationStart");
            bool started;
            try
            {
                // Written as a round-trip invariant timestamp 31 days in the past.
                settings.SaveSetting("EvaluationStart", DateTime.Now.AddDays(-31).ToString("o", CultureInfo.InvariantCulture));
                started = host.Extension.StartEditingLayer("ed_expired", ref originalLayers, ref editLayers, ref errors, true);
            }
            finally
            {
                settings.SaveSetting("EvaluationStart", start);
            }

            Assert.False(started);
            Assert.Equal(new[] { "The evaluation period has elapsed." }, errors);
            // The refusal happens before any row is locked.
            Assert.Equal(0, Count("SELECT count(*) FROM public.ed_expired WHERE locked_by IS NOT NULL"));
        }
    }
}

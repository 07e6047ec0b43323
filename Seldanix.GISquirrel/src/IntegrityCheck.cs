/*
 * Validates registered feature classes against their database over one connection opened from a
 * connection file. For each class it first checks that the table or view exists, then looks for
 * the id and geometry columns in that object's column list. It collects one message per problem.
 * PerformIntegrityCheck either shows all the messages together in the message window, or shows a
 * success box with the number of classes checked. CheckFeatureClasses closes the connection in a
 * finally block, so the connection is released even when a query throws partway through the list.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Checks that the table or view, the id column and the geometry column of each registered
    /// feature class exist in the database, and reports what is missing.
    /// </summary>
    internal class IntegrityCheck
    {
        internal void PerformIntegrityCheck(ConnectionFile connectionFile, List<DbFeatureClass> featureClasses, IApplication app)
        {
            // The messages are joined with newlines, so each problem appears on its own line.
            List<string> errors = CheckFeatureClasses(connectionFile, featureClasses);
            if (errors.Any())
                ShowMessageWindow.RaiseMessageWindow(string.Join("\n", errors.ToArray()), Properties.Resources.ApplicationName, app);
            else
                ShowNoProblems(featureClasses.Count);
        }

        /// <summary>
        /// One message per problem found; an empty list when every feature class is whole.
        /// </summary>
        internal List<string> CheckFeatureClasses(ConnectionFile connectionFile, List<DbFeatureClass> featureClasses)
        {
            var errors = new List<string>();
            DbBaseClass db = DbFactory.CreateDb(connectionFile);
            db.OpenConnection();
            try
            {
                foreach (DbFeatureClass featureClass in featureClasses)
                {
                    // The qualified name is used only in the messages.
                    string source = db.QualifyTableName(featureClass.DataSourceSchema, featureClass.DataSource, true);
                    if (!db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, featureClass.DataSourceSchema, featureClass.DataSource))
                    {
                        errors.Add(string.Format("{0}: table or view {1} does not exist.", featureClass.Name, source));
                        // When the object is missing there are no columns to read, so the id and
                        // geometry checks are skipped and that class gets only this one message.
                        continue;
                    }
                    // GetColumns returns a table with one row per column, and its COLUMN_NAME
                    // values are matched below with List.Contains. That comparison is exact and
                    // case-sensitive, so an IdColumn of "objectid" is reported missing when the
                    // database returns "OBJECTID".
                    List<string> columns = db.GetColumns(featureClass.DataSourceSchema, featureClass.DataSource).AsEnumerable()
                        .Select(r => r.Field<string>("COLUMN_NAME")).ToList();
                    if (!columns.Contains(featureClass.IdColumn))
                        errors.Add(string.Format("{0}: id column '{1}' does not exist in {2}.", featureClass.Name, featureClass.IdColumn, source));
                    if (!columns.Contains(featureClass.GeometryColumn))
                        errors.Add(string.Format("{0}: geometry column '{1}' does not exist in {2}.", featureClass.Name, featureClass.GeometryColumn, source));
                }
            }
            finally
            {
                db.CloseConnection();
            }
            return errors;
        }

        private void ShowNoProblems(int count)
        {
            MessageBox.Show(string.Format("Integrity check passed for {0} feature class(es).", count), Properties.Resources.ApplicationName,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}

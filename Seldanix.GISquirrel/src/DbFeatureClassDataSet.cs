/*
 * Holds the feature class list as a DataSet whose nested table has one typed column per metadata
 * field and keys its rows on the feature class name.
 */
using System.Data;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The feature class list of a database: one row per row of the metadata table.
    /// </summary>
    internal class DbFeatureClassDataSet : DataSet
    {
        internal class DbFeatureClassDataTable : DataTable
        {
            internal DbFeatureClassDataTable() : base("DbFeatureClass")
            {
                Columns.Add("Name", typeof(string));
                Columns.Add("EditingGroup", typeof(string));
                Columns.Add("DataSourceSchema", typeof(string));
                Columns.Add("DataSource", typeof(string));
                Columns.Add("DataSourceType", typeof(string));
                Columns.Add("IdColumn", typeof(string));
                Columns.Add("GeometryColumn", typeof(string));
                Columns.Add("GeometryType", typeof(string));
                Columns.Add("SpatialReference", typeof(int));
                // With Name as the key, adding a second row of the same name throws, and
                // DataAdapter.Fill updates the existing row instead of adding one.
                PrimaryKey = new[] { Columns["Name"] };
            }
        }
    }
}

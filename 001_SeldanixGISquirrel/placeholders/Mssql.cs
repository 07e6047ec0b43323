// TEMPORARY compile placeholder: owner deletes this file when the real types exist. Never ships.
using System; using ESRI.ArcGIS.Geometry; using ESRI.ArcGIS.Carto;
namespace Seldanix.GISquirrel {
internal enum MssqlVersion {}
internal abstract partial class DbMssql {
internal override int CountFeatureClass(DbFeatureClass d) => throw null;
internal override DbFeatureClassDataSet.DbFeatureClassDataTable GetFeatureClassTable() => throw null;
internal override void UpdateFeatureClass(DbFeatureClass d, string o) => throw null;
}
}

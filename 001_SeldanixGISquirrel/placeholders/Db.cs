// TEMPORARY compile placeholder: owner deletes this file when the real types exist. Never ships.
using System; using ESRI.ArcGIS.Geometry; using ESRI.ArcGIS.Carto;
namespace Seldanix.GISquirrel {
internal class TableInfo {}
internal class SqlViewStatementElement {}
internal abstract class DbParametersBase<T> { protected DbBaseClass _db; protected DbFeatureClass _dbFClass; protected System.Collections.Generic.List<string> _fields; protected System.Collections.Generic.List<T> _parameters, _geomParameters; protected string _geomInsertExpression, _geomUpdateExpression;
 public DbParametersBase(DbBaseClass db, DbFeatureClass f) {} internal abstract void AddParameter(string c, object v, string u = null); internal abstract void AddParameter(string c, System.Data.DbType v, string u = null); }
internal class DbFeatureClassDataSet { internal class DbFeatureClassDataTable {} }
internal partial class DbPgsql {
internal override int CountFeatureClass(DbFeatureClass d) => throw null;
internal override void CreateNewSpatialTable(DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool createSpatialIndex, bool showMsg = true) => throw null;
internal override bool CreateSpatialIndex(DbFeatureClass dbFClass, ref IEnvelope envelope, bool showMsg = true) => throw null;
internal override void DeleteFeatureClass(string n) => throw null;
internal override IEnvelope Envelope(DbFeatureClass d) => throw null;
internal override System.Data.IDataReader FeatureCountByGeometryType(DbFeatureClass d) => throw null;
internal override System.Data.IDataReader FeatureCountBySrid(DbFeatureClass d) => throw null;
internal override DbFeatureClassDataSet.DbFeatureClassDataTable GetFeatureClassTable() => throw null;
protected override object GetGeometry(IGeometry g) => throw null;
internal override void InsertFeatureClass(DbFeatureClass d) => throw null;
internal override void UpdateFeatureClass(DbFeatureClass d, string o) => throw null;
}
}

using System.Collections.Generic;
using System.Data;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The columns and parameters of one feature for INSERT and UPDATE statements. _fields keeps
    /// the columns in the order they were added; each column's parameter is named
    /// ParameterName(column), except the geometry column, which is written through
    /// _geomInsertExpression/_geomUpdateExpression with the parameters in _geomParameters.
    /// </summary>
    internal abstract class DbParametersBase<T> where T : IDataParameter
    {
        protected DbBaseClass _db;
        protected DbFeatureClass _dbFClass;
        protected List<string> _fields = new List<string>();
        protected List<T> _parameters = new List<T>();
        protected List<T> _geomParameters = new List<T>();
        protected string _geomInsertExpression;
        protected string _geomUpdateExpression;

        public DbParametersBase(DbBaseClass db, DbFeatureClass dbFClass)
        {
            _db = db;
            _dbFClass = dbFClass;
        }

        internal abstract void AddParameter(string column, object value, string udtTypeName = null);
        internal abstract void AddParameter(string column, DbType type, string udtTypeName = null);

        /// <summary>
        /// The quoted column list, without the excluded columns.
        /// </summary>
        internal string Fields(string[] exclude = null)
        {
            return string.Join(",", Included(exclude).Select(f => _db.QuoteIdentifier(f)));
        }

        /// <summary>
        /// The VALUES list matching Fields(exclude).
        /// </summary>
        internal string InsertFields(string[] exclude = null)
        {
            return string.Join(",", Included(exclude).Select(f => IsGeometry(f) ? _geomInsertExpression : _db.ParameterName(f)));
        }

        /// <summary>
        /// The SET list, column=parameter.
        /// </summary>
        internal string UpdateFields(string[] exclude)
        {
            return string.Join(",", Included(exclude).Select(f => IsGeometry(f) ? _geomUpdateExpression : _db.QuoteIdentifier(f) + "=" + _db.ParameterName(f)));
        }

        /// <summary>
        /// The SET list that copies each column from the row aliased u, column=u.column.
        /// </summary>
        internal string BulkUpdateFields(string[] exclude)
        {
            return string.Join(",", Included(exclude).Select(f => _db.QuoteIdentifier(f) + "=u." + _db.QuoteIdentifier(f)));
        }

        /// <summary>
        /// The attribute parameters followed by the geometry parameters.
        /// </summary>
        internal T[] Parameters()
        {
            return _parameters.Concat(_geomParameters).ToArray();
        }

        internal IEnumerable<string> FieldList()
        {
            return _fields;
        }

        /// <summary>
        /// Writes the feature's length and area fields to the shape length and area columns, when
        /// a field name is given and the table has the column.
        /// </summary>
        internal void AddShapeLengthAreaParameters(DbFeatureClass dbFClass, IFeature feature, string esriLengthField, string esriAreaField)
        {
            int index;
            if (!string.IsNullOrEmpty(esriLengthField) && dbFClass.HasShapeLengthColumn && (index = feature.Fields.FindField(esriLengthField)) != -1)
                AddParameter(Resources.ShapeLengthColumn, feature.get_Value(index));
            if (!string.IsNullOrEmpty(esriAreaField) && dbFClass.HasShapeAreaColumn && (index = feature.Fields.FindField(esriAreaField)) != -1)
                AddParameter(Resources.ShapeAreaColumn, feature.get_Value(index));
        }

        private IEnumerable<string> Included(string[] exclude)
        {
            return exclude == null ? _fields : _fields.Where(f => !exclude.Contains(f));
        }

        private bool IsGeometry(string field)
        {
            return _geomParameters.Count > 0 && _geomParameters[0].ParameterName == _db.ParameterName(field);
        }
    }
}

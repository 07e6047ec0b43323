/*
 * Collects SQL Server insert parameters for a feature class. The geometry column goes into a
 * separate list with its own insert and update expressions, and every other column goes into the
 * ordinary parameter list. Column names are unquoted first, empty names are skipped, and every
 * accepted column is recorded in the field list. One overload binds a value. The other declares a
 * typed parameter to be filled later, and makes the geometry parameter a UDT parameter named by
 * udtTypeName.
 */
using System.Data.SqlClient;

namespace Seldanix.GISquirrel
{
    /// <summary>Class for managing database parameters when inserting features to the data source, SQL Server version</summary>
    internal class DbParametersMssql : DbParametersBase<SqlParameter>
    {
        public DbParametersMssql(DbBaseClass db, DbFeatureClass dbFClass): base(db, dbFClass) { }

        /// <summary>
        /// The geometry test is case-sensitive, so the unquoted name must match GeometryColumn
        /// exactly. For geometry, the insert expression is just the parameter name, and the update
        /// expression sets the quoted column to it.
        /// </summary>
        internal override void AddParameter(string column, object value, string udtTypeName = null)
        {
            column = _db.UnquoteIdentifier(column);

            if (!string.IsNullOrEmpty(column))
            {
                SqlParameter param = (SqlParameter)_db.CreateParameter(column, value, udtTypeName);
                _fields.Add(column);

                if (column.Equals(_dbFClass.GeometryColumn))
                {
                    _geomParameters.Add(param);
                    _geomInsertExpression = param.ParameterName;
                    _geomUpdateExpression = string.Format("{0}={1}", _db.QuoteIdentifier(column), param.ParameterName);
                }
                else
                    _parameters.Add(param);
            }
        }

        internal override void AddParameter(string column, System.Data.DbType type, string udtTypeName = null)
        {
            column = _db.UnquoteIdentifier(column);

            if (!string.IsNullOrEmpty(column))
            {
                // The geometry parameter is built here directly rather than through
                // CreateParameter. It therefore gets SqlDbType.Udt and the given type name,
                // whatever DbType was passed.
                if (column.Equals(_dbFClass.GeometryColumn))
                {
                    // Provide the details that will be added into the INSERT statement
                    SqlParameter param = new SqlParameter(_db.ParameterName(column), System.Data.SqlDbType.Udt)
                    {
                        SourceColumn = column,
                        UdtTypeName = udtTypeName
                    };

                    _geomParameters.Add(param);

                    _geomInsertExpression = param.ParameterName;
                    _geomUpdateExpression = string.Format("{0}={1}", _db.QuoteIdentifier(column), param.ParameterName);
                }

                else
                {
                    // Non-geometry columns go through the shared CreateParameter with the
                    // requested DbType.
                    SqlParameter param = (SqlParameter)_db.CreateParameter(column, type, udtTypeName);
                    _parameters.Add(param);
                }

                _fields.Add(column);
            }
        }
    }
}

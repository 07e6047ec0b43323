/*
 * Collects PostgreSQL insert parameters for a feature class, wrapping the geometry column so
 * PostGIS builds it from WKB bytes plus an SRID parameter. Non-geometry and geometry values may
 * pass through a per-column converter held by the DbPgsql connection before binding. Recorded
 * field names are lowercased unless the PreserveIdentifierCase setting is on. Each geometry column
 * added replaces the geometry parameter list, so afterwards it holds exactly the WKB parameter and
 * the srid parameter from that call.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    /// <summary>Class for managing database parameters when inserting features to the data source Postgres version</summary>
    internal class DbParametersPgsql : DbParametersBase<NpgsqlParameter>
    {
        /// <summary>
        /// Null when the connection is not a DbPgsql; the value overload then binds values without
        /// conversion.
        /// </summary>
        private DbPgsql _dbPgsql;

        public DbParametersPgsql(DbBaseClass db, DbFeatureClass dbFClass) : base(db, dbFClass)
        {
            _dbPgsql = _db as DbPgsql;
        }

        internal override void AddParameter(string column, object value, string udtTypeName = null)
        {
            string unquotedColumn = _db.UnquoteIdentifier(column);

            if (!string.IsNullOrEmpty(unquotedColumn))
            {
                // Check that the value is valid, and try its best to convert if necessary
                Func<object, object> function;
                NpgsqlParameter param;

                // A converter is used only if the connection is a DbPgsql, its field map exists,
                // and the map has an entry for the unquoted column name.
                if (_dbPgsql != null && _dbPgsql.DbFeatureClassFields != null && _dbPgsql.DbFeatureClassFields.TryGetValue(unquotedColumn, out function))
                    param = new NpgsqlParameter(_db.ParameterName(unquotedColumn), function(value));

                else
                    param = new NpgsqlParameter(_db.ParameterName(unquotedColumn), value);

                param.SourceColumn = unquotedColumn;

                // Example: a column Name is recorded as name unless PreserveIdentifierCase is
                // true. The geometry test below still compares the unlowered name.
                _fields.Add(Settings.Default.PreserveIdentifierCase ? unquotedColumn : unquotedColumn.ToLower());

                if (unquotedColumn.Equals(_dbFClass.GeometryColumn))
                {
                    // The SRID is the feature class spatial reference factory code, for example
                    // 4326, bound as its own parameter beside the WKB one.
                    string sridParameterName = _db.ParameterName("srid");
                    _geomInsertExpression = string.Format("ST_GeomFromWKB({0},{1})", param.ParameterName, sridParameterName);
                    // The original column text is quoted here, not unquotedColumn, so an already quoted
                    // name would be handed to QuoteIdentifier as it stands.
                    _geomUpdateExpression = string.Format("{0}=ST_GeomFromWKB({1},{2})", _db.QuoteIdentifier(column), param.ParameterName, sridParameterName);

                    // A new list replaces any earlier geometry parameters rather than adding to
                    // them.
                    _geomParameters = new List<NpgsqlParameter>();
                    _geomParameters.Add(param);
                    _geomParameters.Add(new NpgsqlParameter(sridParameterName, _dbFClass.SpatialReference.FactoryCode));
                }
                else
                    _parameters.Add(param);
            }
        }

        internal override void AddParameter(string column, System.Data.DbType type, string udtTypeName = null)
        {
            string unquotedColumn = _db.UnquoteIdentifier(column);

            if (!string.IsNullOrEmpty(unquotedColumn))
            {
                // The original column text, not the unquoted one, is passed to CreateParameter.
                NpgsqlParameter param = (NpgsqlParameter)_db.CreateParameter(column, type);
                _fields.Add(Settings.Default.PreserveIdentifierCase ? unquotedColumn : unquotedColumn.ToLower());

                if (unquotedColumn.Equals(_dbFClass.GeometryColumn))
                {
                    // WKB arrives as bytes, so a geometry column declared with any other DbType is
                    // switched to bytea, the input type ST_GeomFromWKB reads.
                    if (type != System.Data.DbType.Binary)
                        param.NpgsqlDbType = NpgsqlDbType.Bytea;

                    string sridParameterName = _db.ParameterName("srid");
                    _geomInsertExpression = string.Format("ST_GeomFromWKB({0},{1})", param.ParameterName, sridParameterName);
                    _geomUpdateExpression = string.Format("{0}=ST_GeomFromWKB({1},{2})", _db.QuoteIdentifier(column), param.ParameterName, sridParameterName);

                    _geomParameters = new List<NpgsqlParameter>();
                    _geomParameters.Add(param);
                    _geomParameters.Add(new NpgsqlParameter(sridParameterName, _dbFClass.SpatialReference.FactoryCode));
                }
                else
                    _parameters.Add(param);
            }
        }
    }
}

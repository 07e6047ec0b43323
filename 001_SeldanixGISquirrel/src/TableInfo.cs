using System;
using System.Collections.Generic;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// A table that a view reads, with its geometry column and spatial index where known.
    /// </summary>
    internal class TableInfo
    {
        internal string TableCatalog { get; set; }
        internal string TableSchema { get; set; }
        internal string TableName { get; set; }
        internal string GeometryColumnName { get; set; }
        internal string SpatialIndex { get; set; }
    }

    /// <summary>
    /// Two TableInfo are the same table when catalog, schema and table name are equal under the
    /// given comparison; geometry column and index are not compared.
    /// </summary>
    internal class TableInfoTableEqualityComparer : IEqualityComparer<TableInfo>
    {
        private readonly StringComparer _comparer;

        internal TableInfoTableEqualityComparer(StringComparison comparisonType)
        {
            switch (comparisonType)
            {
                case StringComparison.CurrentCulture: _comparer = StringComparer.CurrentCulture; break;
                case StringComparison.CurrentCultureIgnoreCase: _comparer = StringComparer.CurrentCultureIgnoreCase; break;
                case StringComparison.InvariantCulture: _comparer = StringComparer.InvariantCulture; break;
                case StringComparison.InvariantCultureIgnoreCase: _comparer = StringComparer.InvariantCultureIgnoreCase; break;
                case StringComparison.OrdinalIgnoreCase: _comparer = StringComparer.OrdinalIgnoreCase; break;
                default: _comparer = StringComparer.Ordinal; break;
            }
        }

        public bool Equals(TableInfo x, TableInfo y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            return _comparer.Equals(x.TableCatalog ?? string.Empty, y.TableCatalog ?? string.Empty)
                && _comparer.Equals(x.TableSchema ?? string.Empty, y.TableSchema ?? string.Empty)
                && _comparer.Equals(x.TableName ?? string.Empty, y.TableName ?? string.Empty);
        }

        public int GetHashCode(TableInfo obj)
        {
            return _comparer.GetHashCode(obj.TableCatalog ?? string.Empty)
                ^ _comparer.GetHashCode(obj.TableSchema ?? string.Empty)
                ^ _comparer.GetHashCode(obj.TableName ?? string.Empty);
        }
    }
}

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
        private readonly StringComparison _comparison;

        internal TableInfoTableEqualityComparer(StringComparison comparisonType)
        {
            _comparison = comparisonType;
        }

        public bool Equals(TableInfo x, TableInfo y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            return string.Equals(x.TableCatalog ?? string.Empty, y.TableCatalog ?? string.Empty, _comparison)
                && string.Equals(x.TableSchema ?? string.Empty, y.TableSchema ?? string.Empty, _comparison)
                && string.Equals(x.TableName ?? string.Empty, y.TableName ?? string.Empty, _comparison);
        }

        /// <summary>
        /// The same for names that differ in case only, so it fits every comparison.
        /// </summary>
        public int GetHashCode(TableInfo obj)
        {
            return ((obj.TableCatalog ?? string.Empty) + "." + obj.TableSchema + "." + obj.TableName).ToUpperInvariant().GetHashCode();
        }
    }
}

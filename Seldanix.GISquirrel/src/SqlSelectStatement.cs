using System.Text;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Builds a SELECT: the select text as appended, then every where clause joined with AND.
    /// </summary>
    internal class SqlSelectStatement
    {
        private readonly StringBuilder _select = new StringBuilder();
        private readonly StringBuilder _where = new StringBuilder();

        internal void AppendSelectString(string selectString)
        {
            _select.Append(selectString);
        }

        /// <summary>
        /// A null or empty clause adds nothing.
        /// </summary>
        internal void AppendWhereClause(string whereClause)
        {
            if (string.IsNullOrEmpty(whereClause))
                return;
            _where.Append(_where.Length == 0 ? " WHERE (" : " AND (").Append(whereClause).Append(")");
        }

        /// <summary>
        /// Restricts the rows to the object ids of the set; an empty set adds nothing.
        /// </summary>
        internal void AppendOidWhereClause(DbFeatureClass dbFClass, IFIDSet oids)
        {
            oids.Reset();
            int count = oids.Count();
            if (count == 0)
                return;
            var list = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                int oid;
                oids.Next(out oid);
                list.Append(i == 0 ? string.Empty : ",").Append(oid);
            }
            AppendWhereClause(string.Format("{0} IN ({1})", dbFClass.IdColumn, list));
        }

        public override string ToString()
        {
            return _select.ToString() + _where.ToString();
        }
    }
}

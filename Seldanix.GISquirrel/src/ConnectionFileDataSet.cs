/*
 * Defines a typed table named ConnectionFile with nine columns and a row class that reads and
 * writes each column through a property of the same name. The table's constructor creates the
 * columns. Its two overrides make the table build ConnectionFileRow objects, so rows taken from it
 * can be cast to that class and used through those properties.
 */
using System;
using System.Data;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Typed data set of a connection file: one ConnectionFile row whose columns are the elements of
    /// the file, in the order they are written.
    /// </summary>
    internal class ConnectionFileDataSet : DataSet
    {
        internal class ConnectionFileDataTable : DataTable
        {
            internal ConnectionFileDataTable() : base("ConnectionFile")
            {
                // The column order follows the array. TrustServerCertificate is the only bool
                // column, so Port is kept as text like the rest.
                foreach (var column in new[] { "Server", "Port", "SSLMode", "TrustServerCertificate", "Database", "Authentication", "Username", "Password", "DatabaseType" })
                    Columns.Add(column, column == "TrustServerCertificate" ? typeof(bool) : typeof(string));
            }

            /// <summary>
            /// This override and NewRowFromBuilder must agree. Together they make NewRow and row
            /// loading yield ConnectionFileRow, which the typed properties depend on.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(ConnectionFileRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ConnectionFileRow(builder);
            }
        }

        internal class ConnectionFileRow : DataRow
        {
            internal ConnectionFileRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// With "as string", a DBNull cell reads as null instead of throwing.
            /// </summary>
            internal string Server { get { return this["Server"] as string; } set { this["Server"] = value; } }
            internal string Port { get { return this["Port"] as string; } set { this["Port"] = value; } }
            internal string SSLMode { get { return this["SSLMode"] as string; } set { this["SSLMode"] = value; } }
            /// <summary>
            /// A DBNull or non-bool cell reads as false.
            /// </summary>
            internal bool TrustServerCertificate { get { return this["TrustServerCertificate"] as bool? ?? false; } set { this["TrustServerCertificate"] = value; } }
            internal string Database { get { return this["Database"] as string; } set { this["Database"] = value; } }
            internal string Authentication { get { return this["Authentication"] as string; } set { this["Authentication"] = value; } }
            internal string Username { get { return this["Username"] as string; } set { this["Username"] = value; } }
            internal string Password { get { return this["Password"] as string; } set { this["Password"] = value; } }
            internal string DatabaseType { get { return this["DatabaseType"] as string; } set { this["DatabaseType"] = value; } }
        }
    }
}

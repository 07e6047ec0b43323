namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Creates the database class for the database type of a connection file.
    /// </summary>
    internal static class DbFactory
    {
        /// <summary>
        /// Returns null for a database type no class serves.
        /// </summary>
        internal static DbBaseClass CreateDb(ConnectionFile connectionFile)
        {
            switch (connectionFile.DatabaseType)
            {
                case DatabaseType.PostGis:
                    return new DbPgsql(connectionFile);
                case DatabaseType.MssqlSpatial:
                    return new DbMssqlSpatial(connectionFile);
                case DatabaseType.MssqlNonSpatial:
                    return new DbMssqlNonSpatial(connectionFile);
                default:
                    return null;
            }
        }
    }
}

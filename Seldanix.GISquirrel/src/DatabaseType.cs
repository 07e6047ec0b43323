/*
 * Gives each database backend a fixed integer code; -1 marks an unknown type.
 */
using System.Security.Cryptography;

namespace Seldanix.GISquirrel
{
    public enum DatabaseType
    {
        Unknown = -1,
        MssqlSpatial = 0,
        MssqlNonSpatial = 1,
        Oracle = 2,
        PostGis = 3,
        DB2 = 4,
        Informix = 5,
        Sdm = 6
    }
}

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The SQL Server versions the SQL Server classes tell apart. Each value is the server's major
    /// version number; SQLServer2012 stands for 2012 and every later version.
    /// </summary>
    internal enum MssqlVersion
    {
        UnknownVersion = 0,
        Mssql7 = 7,
        Sql2000 = 8,
        Version2000 = Sql2000,
        SQLServer2005 = 9,
        SQLServer2008 = 10,
        SQLServer2012 = 11
    }
}

/*
 * Class attribute tagging a type with one or more DatabaseType values; it can be repeated, is
 * inherited by subclasses and is hidden from COM.
 */
using System;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
    [global::System.AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true), ComVisible(false)]
    public class DatabaseTypeAttribute : Attribute
    {
        public DatabaseType DbType { get; set; }

        public DatabaseTypeAttribute(DatabaseType dbType)
        {
            DbType = dbType;
        }
    }
}

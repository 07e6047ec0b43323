using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


namespace Seldanix.GISquirrel
{
    /// <summary>
    /// SortOrder for Columns
    /// </summary>
    [ComVisible(false)]	
    internal enum SortOrder
    {
        /// <summary>
        /// Direction used when ordering columns.
        /// </summary>
        Ascending,
        Descending
    }

    /// <summary>
    /// Column type for EditingTable columns
    /// </summary>
    [ComVisible(false)]	
    internal enum ColumnTypes
    { 
        /// <summary>
        /// Values are spaced by two, leaving 1 and 3 unassigned.
        /// </summary>
        Attribute = 0,
        Oid = 2,
        Geometry = 4
    }
}

using System.Collections;
using System.Collections.Generic;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Compares objects by the value of the property named in SortString (a property of T).
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class Sorter<T> : IComparer<T>
    {
        public string SortString { get; set; }

        public int Compare(T x, T y)
        {
            var property = typeof(T).GetProperty(SortString);
            return Comparer.Default.Compare(x == null ? null : property.GetValue(x, null), y == null ? null : property.GetValue(y, null));
        }
    }
}

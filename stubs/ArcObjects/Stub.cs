// Stand-in for the host (ArcObjects): COM indexed properties (row.Value[i], fields.Field[i]) as a small
// helper with an indexer, since C# cannot declare indexed properties; and one enumerator for the
// host's IEnum* interfaces.
using System;
using System.Collections;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Stub
{
    public class Indexed<T>
    {
        private readonly Func<int, T> _get;
        private readonly Action<int, T> _set;

        public Indexed(Func<int, T> get, Action<int, T> set = null)
        {
            _get = get;
            _set = set;
        }

        public T this[object i]
        {
            get { return _get(Convert.ToInt32(i)); }
            set { _set(Convert.ToInt32(i), value); }
        }
    }

    /// <summary>
    /// Enumerates a snapshot of items; Next gives null after the last one.
    /// </summary>
    internal class Seq : IEnumBSTR, IEnumName, IEnumDataset, IEnumDatasetName, IEnumLayer
    {
        private readonly object[] _items;
        private int _next;

        public Seq(IEnumerable items)
        {
            _items = items.Cast<object>().ToArray();
        }

        private object Next()
        {
            return _next < _items.Length ? _items[_next++] : null;
        }

        public void Reset()
        {
            _next = 0;
        }

        string IEnumBSTR.Next() { return (string)Next(); }
        IName IEnumName.Next() { return (IName)Next(); }
        IDataset IEnumDataset.Next() { return (IDataset)Next(); }
        IDatasetName IEnumDatasetName.Next() { return (IDatasetName)Next(); }
        ILayer IEnumLayer.Next() { return (ILayer)Next(); }
    }
}

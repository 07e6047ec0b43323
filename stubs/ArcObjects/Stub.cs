// Stand-in for the host (ArcObjects): COM indexed properties (row.Value[i], fields.Field[i]) as a small
// helper with an indexer, since C# cannot declare indexed properties.
using System;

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
}

namespace ESRI.ArcGIS.Stub
{

}

namespace ESRI.ArcGIS.Stub
{

}

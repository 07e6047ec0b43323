/*
 * Adapts a string sequence to the ArcObjects IEnumBSTR interface by copying it into an array once
 * and walking that array with an index.
 */
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;

namespace Seldanix.GISquirrel
{
    public class EnumBSTR : IEnumBSTR
    {
        private string[] _stringList;
        private int _ix;

        public EnumBSTR(IEnumerable<string> stringList)
        {
            if (stringList == null)
            {
                throw new System.ArgumentException("stringList is null", "stringList");
            }

            _stringList = stringList.ToArray();
        }

        public string Next()
        {
            // _ix starts at zero, so Next works without a prior Reset; with two strings it returns
            // both, then null.
            if (_ix > -1 && _ix < _stringList.Length)
            {
                return _stringList[_ix++];
            }

            return null;
        }

        public void Reset()
        {
            _ix = 0;
        }
    }
}

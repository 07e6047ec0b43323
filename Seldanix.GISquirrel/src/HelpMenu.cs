/*
 * Supplies the ArcGIS framework with a root Help menu through IMenuDef. The framework reads
 * ItemCount and then asks GetItemInfo for each position in turn to learn which command goes there.
 * The static COM functions add the class's CLSID to the MxCommandBars component category when the
 * assembly is registered, and remove it when it is unregistered.
 */
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Root help menu defined through IMenuDef, listing the Help and About commands in that order.
    /// </summary>
    [ComVisible(true)]
    [global::System.Runtime.InteropServices.Guid("A37BA271-BC8D-4320-96C7-B0819C258766")]
    public class HelpMenu : IMenuDef, IRootLevelMenu
    {
        #region Component Category Registration

        [ComRegisterFunction, ComVisible(false)]
        private static void RegisterFunction(System.Type registerType)
        {
            // Doubled braces become literal braces, giving a key that ends in the class's braced
            // GUID.
            MxCommandBars.Register(string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID));
        }

        [ComUnregisterFunction, ComVisible(false)]
        private static void UnregisterFunction(System.Type registerType)
        {
            // Uses the same key as registration, so the same category entry is removed.
            MxCommandBars.Unregister(string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID));
        }

        #endregion

        public string Caption
        {
            // The ampersand makes H the access letter.
            get { return "&Help"; }
        }

        /// <summary>
        /// Implemented explicitly, so this method can be called only through an IMenuDef reference.
        /// </summary>
        void IMenuDef.GetItemInfo(int pos, IItemDef itemDef)
        {
            // Only positions 0 and 1 are filled; adding a command needs a new case and a higher
            // ItemCount.
            switch (pos)
            {
                case 0:
                    // Commands are matched by full type name; Group false adds no separator.
                    itemDef.ID = typeof(Help).FullName;
                    itemDef.Group = false;
                    break;
                case 1:
                    itemDef.ID = typeof(About).FullName;
                    itemDef.Group = false;
                    break;
            }
        }

        public int ItemCount
        {
            // Must equal the number of cases in GetItemInfo.
            get { return 2; }
        }

        public string Name
        {
            get { return "Help"; }
        }
    }
}

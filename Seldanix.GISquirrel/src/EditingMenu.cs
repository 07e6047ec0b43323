/*
 * Supplies the ArcGIS framework with a two-entry root menu through IMenuDef. The framework reads
 * ItemCount and then calls GetItemInfo for each position, which maps position 0 to StartEditing
 * and position 1 to StopEditing by their full type names. The static COM register and unregister
 * functions add this class to, and remove it from, the MxCommandBars component category under its
 * CLSID.
 */
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Root menu built through IMenuDef: the framework asks for each position from 0 up to
    /// ItemCount - 1.
    /// </summary>
    [ComVisible(true)]
    [global::System.Runtime.InteropServices.Guid("B4BAEA32-8860-4D40-B832-597327A883D9")]
    public class EditingMenu : IMenuDef, IRootLevelMenu
    {
        #region Component Category Registration

        [ComRegisterFunction, ComVisible(false)]
        private static void RegisterFunction(System.Type registerType)
        {
            // The doubled braces in the format string produce literal braces, so the key ends in
            // the braced GUID of the class.
            MxCommandBars.Register(string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID));
        }

        [ComUnregisterFunction, ComVisible(false)]
        private static void UnregisterFunction(System.Type registerType)
        {
            // Builds the same key path as registration, so the category entry added there is
            // removed.
            MxCommandBars.Unregister(string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID));
        }

        #endregion

        public void GetItemInfo(int pos, IItemDef itemDef)
        {
            // Positions outside 0 and 1 leave itemDef unset; ItemCount must stay in step with the
            // cases here.
            switch (pos)
            {
                case 0:
                    // The command is referred to by its full type name, so renaming or moving
                    // StartEditing changes this ID.
                    itemDef.ID = typeof(StartEditing).FullName;
                    // False means no separator is drawn before this item.
                    itemDef.Group = false;
                    break;
                case 1:
                    itemDef.ID = typeof(StopEditing).FullName;
                    itemDef.Group = false;
                    break;
            }
        }

        public int ItemCount
        {
            get { return 2; }
        }

        public string Name
        {
            get { return "Editing"; }
        }

        public string Caption
        {
            // The ampersand marks E as the keyboard access letter; Name carries the plain internal
            // name.
            get { return "&Editing"; }
        }
    }
}

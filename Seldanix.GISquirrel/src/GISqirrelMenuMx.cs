/*
 * Root-level COM menu for the MxCommandBars category, holding five commands in three groups,
 * starting with layer import. The COM registration hooks add and remove this class's CLSID key in
 * that category, and the constructor adds the items in display order.
 */
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.BaseClasses;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Framework;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    [global::System.Runtime.InteropServices.ComVisible(true)]
    [global::System.Runtime.InteropServices.Guid("33E11DED-AA1E-4F1C-A434-87CD9D23B372")]
    public class GISqirrelMenuMx : BaseMenu, IRootLevelMenu
    {
        #region Component Category Registration

        [ComRegisterFunction, ComVisible(false)]
        private static void RegisterFunction(System.Type registerType)
        {
            ArcGISCategoryRegistration(registerType);
        }

        [ComUnregisterFunction, ComVisible(false)]
        private static void UnregisterFunction(System.Type registerType)
        {
            ArcGISCategoryUnregistration(registerType);
        }

        private static void ArcGISCategoryRegistration(System.Type registerType)
        {
            // The doubled braces emit literal braces around the GUID, giving
            // HKEY_CLASSES_ROOT\CLSID\{guid}.
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);
            MxCommandBars.Register(regKey);
        }

        private static void ArcGISCategoryUnregistration(System.Type registerType)
        {
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);
            MxCommandBars.Unregister(regKey);
        }

        #endregion

        public GISqirrelMenuMx()
        {
            // Starting at -1 and pre-incrementing numbers the items 0 to 4 in the order they are
            // added.
            int i = -1;
            AddItem(typeof(ImportLayer).GUID, ++i);
            AddItem(typeof(BulkImport).GUID, ++i);
            AddItem(typeof(FeatureClassAdmin).GUID, ++i);
            // BeginGroup puts a separator before the next added item, so Options and the licence
            // command each start a new group.
            BeginGroup();
            AddItem(typeof(Options).GUID, ++i);
            BeginGroup();
            AddItem(typeof(LicenceCommand).GUID, ++i);
        }

        public override string Caption
        {
            // The ampersand makes the first letter of the application name the menu's access key.
            get { return "&" + Resources.ApplicationName; }
        }

        public override string Name
        {
            get { return "Admin"; }
        }
    }
}

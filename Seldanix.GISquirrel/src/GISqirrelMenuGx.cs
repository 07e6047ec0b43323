/*
 * Root-level COM menu for the GxCommandBars category, holding four commands in three groups. The
 * COM registration hooks add and remove this class's CLSID key in that category, and the
 * constructor adds the items in display order.
 */
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.BaseClasses;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Framework;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    [global::System.Runtime.InteropServices.ComVisible(true)]
    [global::System.Runtime.InteropServices.Guid("0BFA07C4-708B-40B6-BE82-C6C1E3F749DF")]
    public class GISqirrelMenuGx : BaseMenu, IRootLevelMenu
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
            GxCommandBars.Register(regKey);
        }

        private static void ArcGISCategoryUnregistration(System.Type registerType)
        {
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);
            GxCommandBars.Unregister(regKey);
        }

        #endregion

        public GISqirrelMenuGx()
        {
            // Starting at -1 and pre-incrementing numbers the items 0, 1, 2 and 3 in the order
            // they are added.
            int i = -1;
            AddItem(typeof(BulkImport).GUID, ++i);
            AddItem(typeof(FeatureClassAdmin).GUID, ++i);
            // BeginGroup puts a separator before the next added item, so Options and the licence
            // command each form their own group.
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

/*
 * Registers this COM class under the ArcGIS native-types component category and reports a fixed
 * description and a type ID built from the class's own GUID.
 */
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    [Guid("7E78413E-4C05-49FC-ABD5-6607C7089E59")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GISquirrelPlugin.GisqConnectionFileNativeType")]
    public class GisqConnectionFileNativeType : INativeType
    {
        private UID _typeId;

        [ComRegisterFunction, ComVisible(false)]
        static void RegisterFunction(System.Type registerType)
        {
            ArcGISCategoryRegistration(registerType);
        }

        [ComUnregisterFunction, ComVisible(false)]
        static void UnregisterFunction(System.Type registerType)
        {
            ArcGISCategoryUnregistration(registerType);
        }

        static void ArcGISCategoryRegistration(System.Type registerType)
        {
            // The doubled braces in the interpolated string produce literal braces, giving the key
            // HKEY_CLASSES_ROOT\CLSID\{7E78413E-4C05-49FC-ABD5-6607C7089E59}; unregistration uses
            // the same key.
            NativeTypes.Register($@"HKEY_CLASSES_ROOT\CLSID\{{{registerType.GUID}}}");
        }

        static void ArcGISCategoryUnregistration(System.Type registerType)
        {
            NativeTypes.Unregister($@"HKEY_CLASSES_ROOT\CLSID\{{{registerType.GUID}}}");
        }

        public GisqConnectionFileNativeType()
        {
            // The "B" format wraps the GUID in braces, the form UID values use.
            _typeId = new UIDClass { Value = GetType().GUID.ToString("B") };
        }

        public string Description
        {
            get { return "GISquirrel connection file"; }
        }

        public UID TypeID
        {
            get { return _typeId; }
        }
    }

}

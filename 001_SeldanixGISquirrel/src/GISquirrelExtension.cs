using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The extension the host loads at start-up in ArcMap and ArcCatalog. It keeps the application
    /// for the rest of the add-in and hands it to the message handler.
    /// </summary>
    [ComVisible(true)]
    [Guid("6D29462C-76CB-4AD7-8B9F-DF77039B5387")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GISquirrelPlugin.GISquirrelExtension")]
    public partial class GISquirrelExtension : IExtension
    {
        private static IApplication _application;

        #region Component Category Registration

        [ComRegisterFunction, ComVisible(false)]
        private static void RegisterFunction(Type registerType)
        {
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);
            MxExtension.Register(regKey);
            GxExtension.Register(regKey);
        }

        [ComUnregisterFunction, ComVisible(false)]
        private static void UnregisterFunction(Type registerType)
        {
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);
            MxExtension.Unregister(regKey);
            GxExtension.Unregister(regKey);
        }

        #endregion

        /// <summary>
        /// The application the extension was started in; null before Startup.
        /// </summary>
        internal static IApplication Application
        {
            get { return _application; }
        }

        public string Name
        {
            get { return Properties.Resources.ApplicationName; }
        }

        public void Startup(ref object initializationData)
        {
            _application = initializationData as IApplication;
            MessageHandler.Instance.Application = _application;
        }

        public void Shutdown()
        {
            _application = null;
            MessageHandler.Instance.Application = null;
        }
    }
}

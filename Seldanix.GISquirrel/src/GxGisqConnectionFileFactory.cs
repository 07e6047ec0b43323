/*
 * Acts as an ArcGIS catalog object factory that turns files with the plugin's connection-file
 * extension into connection-file catalog objects. It also keeps the catalog's database connections
 * folder in step with such files in the user's ArcCatalog application-data folder. Setting Catalog
 * stores the catalog, works out both folder paths, wires event handlers and runs a full
 * synchronization. Each handler reruns synchronization, which adds any file found on disk but not
 * listed in the connections folder. The catalog and both paths are static, so every instance
 * shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.esriSystem;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    [Guid("7F6034A1-6172-4B3C-B6FC-579B701A2775")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GISquirrelPlugin.GxGisqConnectionFileFactory")]

    public partial class GxGisqConnectionFileFactory : IGxObjectFactory
    {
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
            GxObjectFactory.Register($@"HKEY_CLASSES_ROOT\CLSID\{{{registerType.GUID}}}");
        }

        static void ArcGISCategoryUnregistration(System.Type registerType)
        {
            GxObjectFactory.Unregister($@"HKEY_CLASSES_ROOT\CLSID\{{{registerType.GUID}}}");
        }

        /// <summary>
        /// Set by Initialize and shared by all instances; TryOpenCatalogObject returns false while
        /// it is null.
        /// </summary>
        private static IGxCatalog m_Catalog;
        private static string _appDataArcCatalog;
        private static string _dbConnFolderFullName;

        public IGxCatalog Catalog
        {
            set
            {
                // A null catalog is ignored, leaving the earlier static state in place.
                if (value != null)
                {
                    m_Catalog = value;
                    string dbConnFolderFullName;
                    // The out value is also kept in _dbConnFolderFullName, which synchronization
                    // reads.
                    Initialize(m_Catalog, out dbConnFolderFullName);
                    WireEvents();
                    SynchronizeDbConnections(null);
                }
            }
        }

        public IEnumGxObject GetChildren(string parentDir, IFileNames fileNames)
        {
            var list = new GxObjectArrayClass();
            if (fileNames != null)
            {
                fileNames.Reset();
                string fileFullPath;
                while ((fileFullPath = fileNames.Next()) != null)
                {
                    // Skips empty names and directories; EndsWith runs on the dotted extension, so
                    // with FileExtension "abc" a file x.abc matches because ".abc" ends with
                    // "abc", compared case-insensitively in the current culture.
                    if (fileFullPath.Length > 0 && !fileNames.IsDirectory() &&
                        Path.GetExtension(fileFullPath).EndsWith(Resources.FileExtension,
                            StringComparison.CurrentCultureIgnoreCase))
                    {
                        var gxObj = new GxGisqConnectionFileClass(fileFullPath);
                        list.Insert(-1, gxObj);
                        // The current name is removed from fileNames once it has become a catalog
                        // object here.
                        fileNames.Remove();
                    }
                }
            }
            // With no matches the method returns null rather than an empty enumeration.
            if (list.Count > 0)
            {
                IEnumGxObject enumGxObject = list;
                enumGxObject.Reset();
                return enumGxObject;
            }
            return null;
        }

        public bool HasChildren(string parentDir, IFileNames fileNames)
        {
            if (fileNames != null)
            {
                fileNames.Reset();
                string fileFullPath;
                // Unlike GetChildren, this loop ends at the first empty name and does not exclude
                // directories; it returns true on the first matching extension.
                while ((fileFullPath = fileNames.Next()) != null && fileFullPath.Length > 0)
                {
                    if (Path.GetExtension(fileFullPath).EndsWith(Resources.FileExtension, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public string Name
        {
            get { return $"{Resources.ApplicationName} Connection File"; }
        }

        internal static void Initialize(IGxCatalog catalog, out string dbConnFolderFullName)
        {
            m_Catalog = catalog;

            string platform;
            var major = ArcObjectsUtilitiesClass.GetArcGisVersion(out platform);

            // Gives ApplicationData\ESRI\Desktop<platform>\ArcCatalog when the major version is
            // above 9, and ApplicationData\ESRI\ArcCatalog otherwise.
            _appDataArcCatalog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                $@"ESRI{(major > 9 ? $@"\Desktop{platform}" : string.Empty)}\ArcCatalog");
            // The catalog's remote database folder object supplies the full name of the database
            // connections folder.
            _dbConnFolderFullName = new GxRemoteDatabaseFolderClass().FullName;
            dbConnFolderFullName = _dbConnFolderFullName;
        }
        
        private static void OnObjectAdded(IGxObject gxObject)
        {
            // Every handler reruns synchronization with the affected object, while OnRefreshAll
            // passes null for a full pass.
            SynchronizeDbConnections(gxObject);
        }

        private static void OnObjectChanged(IGxObject gxObject)
        {
            SynchronizeDbConnections(gxObject);
        }

        private static void OnObjectDeleted(IGxObject gxObject)
        {
            SynchronizeDbConnections(gxObject);
        }

        private static void OnObjectRefreshed(IGxObject gxObject)
        {
            SynchronizeDbConnections(gxObject);
        }

        private static void OnRefreshAll()
        {
            SynchronizeDbConnections(null);
        }

        internal static void SynchronizeDbConnections(IGxObject gxObject)
        {
            try
            {
                string folder;
                // A null object or the connections folder itself skips this filter; any other
                // object is reduced to its folder, meaning itself if it is a directory and its
                // parent otherwise. The method then returns unless that folder equals the
                // ArcCatalog application-data folder, ignoring case.
                if (gxObject != null &&
                    !string.Equals(gxObject.FullName, _dbConnFolderFullName,
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    folder = Directory.Exists(gxObject.FullName) ? gxObject.FullName : Path.GetDirectoryName(gxObject.FullName);
                    if (string.IsNullOrEmpty(folder) || !folder.Equals(_appDataArcCatalog, StringComparison.InvariantCultureIgnoreCase)) return;
                }
                
                if (Directory.Exists(_appDataArcCatalog))
                {
                    // Add GISquirrel connection files not occuring in the catalog DB Connections folder

                    var fileNames = Directory.GetFiles(_appDataArcCatalog, $"*.{Resources.FileExtension}");
                    IGxObject gxDbConnFolder;
                    // If the connections folder cannot be opened or is not a container, nothing is
                    // added.
                    var dbConnFolder = TryOpenCatalogObject(_dbConnFolderFullName, out gxDbConnFolder) ? gxDbConnFolder as IGxObjectContainer : null;
                    if (dbConnFolder != null)
                    {
                        IGxObject childObject;
                        var enumGxObject = dbConnFolder.Children;
                        var connFiles = new List<string>();
                        while ((childObject = enumGxObject.Next()) != null)
                        {
                            if (IsGISquirrelConnectionFile(childObject))
                            {
                                connFiles.Add(childObject.FullName);
                            }
                        }
                        // Except compares disk paths with the children's FullName values exactly
                        // and case-sensitively, and drops duplicates, so only disk files with no
                        // identical listed path remain.
                        var unlistedFiles = fileNames.Except(connFiles).ToList();
                        if (unlistedFiles.Any())
                        {
                            // Handlers are unwired while children are added and the folder
                            // refreshed, and the finally block rewires them even if AddChild or a
                            // catalog notification throws.
                            UnWireEvents();
                            try
                            {
                                foreach (var file in unlistedFiles)
                                {
                                    var gxObj = new GxGisqConnectionFileClass(file);
                                    dbConnFolder.AddChild(gxObj);
                                    m_Catalog.ObjectAdded(gxObj);
                                }

                                m_Catalog.ObjectRefreshed(gxDbConnFolder);
                            }
                            finally
                            {
                                WireEvents();
                            }
                        }
                    }
                }
            }
            catch { /* ignored */ }
        }

        internal static bool TryOpenCatalogObject(string fullName, out IGxObject gxObject)
        {
            gxObject = null;
            if (!string.IsNullOrEmpty(fullName) && m_Catalog != null)
            {
                int resultCount;
                // Lookup tries the stored catalog first and falls back to the running
                // application's catalog when that returns null.
                var catalogUiObject = m_Catalog.GetObjectFromFullName(fullName, out resultCount) ??
                                      ((IGxApplication) GISquirrelExtension.Application).Catalog.
                                      GetObjectFromFullName(fullName, out resultCount);
                if (catalogUiObject != null)
                {
                    // A count of 0 shows a warning and leaves gxObject null. A count of 1 means
                    // the result is the object itself. A larger count means the result is an
                    // enumeration whose first item is taken.
                    switch (resultCount)
                    {
                        case 0:
                            MessageBox.Show($"Failed to open dataset '{fullName}'.", Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                            break;
                        case 1:
                            gxObject = catalogUiObject as IGxObject;
                            break;
                        default:
                            var enumGxObject = catalogUiObject as IEnumGxObject;
                            gxObject = enumGxObject.Next();
                            break;
                    }
                }
            }
            return gxObject != null;
        }

        private static bool IsGISquirrelConnectionFile(IGxObject gxObject)
        {
            // Matches the extension as GetChildren does but compares in the invariant culture, and
            // a null object never matches.
            return gxObject != null && Path.GetExtension(gxObject.FullName).EndsWith(Resources.FileExtension, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

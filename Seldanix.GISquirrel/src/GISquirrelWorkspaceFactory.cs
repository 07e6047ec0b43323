/*
 * Lets the host recognise the add-in's connection files as remote-database workspaces and open
 * them. The host asks ContainsWorkspace or GetWorkspaceString which names in a folder are
 * workspaces. IsWorkspace checks the extension, reads the file's database type through
 * ConnectionFile.Upgrade and compares it with the subclass's DatabaseType attributes.
 * OpenWorkspace wraps the path in a GISquirrelWorkspace. Description strings combine the plug-in
 * name with the full name of the first DatabaseType attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The plug-in workspace factory helper the host calls to open the add-in's connection files
    /// as workspaces. Each direct subclass serves the database types named by its DatabaseType
    /// attributes and carries the CLSID of the workspace factory the host creates for it.
    /// </summary>
    [ComVisible(true)]
    public abstract class GISquirrelWorkspaceFactory : IPlugInWorkspaceFactoryHelper
    {
        /// <summary>
        /// Each subclass calls these from its own COM registration functions, so the key carries
        /// that subclass's GUID.
        /// </summary>
        protected static void Register(Type registerType)
        {
            PlugInWorkspaceFactoryHelpers.Register(string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID));
        }

        protected static void Unregister(Type registerType)
        {
            PlugInWorkspaceFactoryHelpers.Unregister(string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID));
        }

        /// <summary>
        /// The CLSID of the workspace factory the host makes from this helper.
        /// </summary>
        protected abstract string WorkspaceFactoryClsid { get; }

        private string DatabaseFullName
        {
            get
            {
                // Reads only the first DatabaseType attribute, so a subclass carrying two is named
                // after whichever one reflection returns first.
                return ConnectionFile.DatabaseTypeFullnames[((DatabaseTypeAttribute)GetType().GetCustomAttributes(typeof(DatabaseTypeAttribute), true).First()).DbType];
            }
        }

        public UID WorkspaceFactoryTypeID
        {
            get
            {
                // A new UID is built on each call from the subclass's CLSID string.
                UID uid = new UIDClass();
                uid.Value = WorkspaceFactoryClsid;
                return uid;
            }
        }

        public esriWorkspaceType WorkspaceType
        {
            get { return esriWorkspaceType.esriRemoteDatabaseWorkspace; }
        }

        public string DataSourceName
        {
            get { return string.Format("{0} {1}", Resources.PlugInName, DatabaseFullName); }
        }

        public bool CanSupportSQL
        {
            get { return false; }
        }

        public string get_WorkspaceDescription(bool plural)
        {
            // With plural true the text ends in "Connections", otherwise "Connection".
            return string.Format("{0} {1} Connection{2}", Resources.PlugInName, DatabaseFullName, plural ? "s" : string.Empty);
        }

        /// <summary>
        /// The category of the datasets, which GISquirrelUtilities.IsGISquirrelLayer recognises.
        /// </summary>
        public string get_DatasetDescription(esriDatasetType datasetType)
        {
            // Tables get a text ending in "Table"; every other dataset type ends in "Feature
            // Class".
            return string.Format("{0} {1} {2}", Resources.PlugInName, DatabaseFullName, datasetType == esriDatasetType.esriDTTable ? "Table" : "Feature Class");
        }

        public bool ContainsWorkspace(string parentDirectory, IFileNames fileNames)
        {
            return GetWorkspaceString(parentDirectory, fileNames) != null;
        }

        /// <summary>
        /// The first connection file among the names that this factory's database types serve.
        /// </summary>
        public string GetWorkspaceString(string parentDirectory, IFileNames fileNames)
        {
            if (fileNames == null)
                return null;
            // Rewinds the enumeration so that every name is checked, whatever its current
            // position.
            fileNames.Reset();
            for (string name = fileNames.Next(); name != null; name = fileNames.Next())
            {
                // A null parent directory counts as empty, so the name is used on its own.
                string path = Path.Combine(parentDirectory ?? string.Empty, name);
                if (IsWorkspace(path))
                    return path;
            }
            return null;
        }

        public bool IsWorkspace(string wksString)
        {
            // The cheap checks come first: only existing files with the add-in's extension,
            // compared without regard to case, reach ConnectionFile.Upgrade.
            if (!File.Exists(wksString) || !Path.GetExtension(wksString).Equals("." + Resources.FileExtension, StringComparison.OrdinalIgnoreCase))
                return false;
            bool upgraded;
            // Only the returned database type is used; the upgraded flag is ignored here.
            DatabaseType dbType = ConnectionFile.Upgrade(wksString, out upgraded);
            return GetType().GetCustomAttributes(typeof(DatabaseTypeAttribute), true).Any(a => ((DatabaseTypeAttribute)a).DbType == dbType);
        }

        public IPlugInWorkspaceHelper OpenWorkspace(string wksString)
        {
            return new GISquirrelWorkspace(wksString);
        }
    }

    [ComVisible(true)]
    [Guid("A4559792-D313-4733-89D9-B100B3E8C2DB")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GISquirrelPlugin.GISquirrelPgsqlWorkspaceFactory")]
    [DatabaseType(DatabaseType.PostGis)]
    public class GISquirrelPgsqlWorkspaceFactory : GISquirrelWorkspaceFactory
    {
        [ComRegisterFunction, ComVisible(false)]
        private static void RegisterFunction(Type registerType) { Register(registerType); }

        [ComUnregisterFunction, ComVisible(false)]
        private static void UnregisterFunction(Type registerType) { Unregister(registerType); }

        protected override string WorkspaceFactoryClsid
        {
            get { return "{0861A588-DF34-44B1-8986-5FDCE1FB7DD8}"; }
        }
    }

    /// <summary>
    /// One factory serves both MssqlSpatial and MssqlNonSpatial connection files.
    /// </summary>
    [ComVisible(true)]
    [Guid("50B0A3AD-23AD-465A-8BEA-6082CB0E54D5")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GISquirrelPlugin.GISquirrelMssqlWorkspaceFactory")]
    [DatabaseType(DatabaseType.MssqlSpatial)]
    [DatabaseType(DatabaseType.MssqlNonSpatial)]
    public class GISquirrelMssqlWorkspaceFactory : GISquirrelWorkspaceFactory
    {
        [ComRegisterFunction, ComVisible(false)]
        private static void RegisterFunction(Type registerType) { Register(registerType); }

        [ComUnregisterFunction, ComVisible(false)]
        private static void UnregisterFunction(Type registerType) { Unregister(registerType); }

        /// <summary>
        /// The CLSID that WorkspaceFactoryTypeID hands to the host for this subclass.
        /// </summary>
        protected override string WorkspaceFactoryClsid
        {
            get { return "{AF103A87-3806-4BAB-BB67-2CDF63AA2037}"; }
        }
    }
}

/*
 * Wraps a connection-file catalog object as a geodatabase data element. When ConnectionFileObject
 * is assigned, it copies the object's path, name, child list, workspace connection properties,
 * workspace factory ProgID and metadata into local fields. After that, the overridden properties
 * read and write those fields. The Get* path methods and Synchronize use the catalog object
 * directly whenever one is set and fall back to the base class otherwise. The version properties
 * report this assembly's version, read in either constructor, while cloning, persistence and XML
 * serialization are left to the base class.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    [Guid("75F577C4-1AA5-49A4-95D0-47610B57ED4A")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GISquirrelPlugin.DEGisqConnectionFileClass")]

    public class DEGisqConnectionFileClass : DEWorkspaceClass, IClone, IDataElement, IDEWorkspace2, IDEWorkspace, IDEWorkspace3, IGPDescribe, IGPValue, IMetadata, IPersistStream, IPersist, IXMLSerialize
    {
        /// <summary>
        /// The catalog object the element was built from; while it is null, every Get* method and
        /// Synchronize defer to the base class.
        /// </summary>
        private GxGisqConnectionFileClass _connFileObject;
        private string _catalogPath;
        private IArray _children;
        private bool _childrenExpanded;
        private IArray _domains = new ArrayClass();
        private bool _fullPropsRetrieved;
        private bool _metadataRetrieved;
        private string _name;
        private int _majorVersion;
        private int _minorVersion;
        private int _bugfixVersion;
        private IPropertySet _connectionProperties;
        private string _connectionString;
        private string _workspaceFactoryProgId;
        /// <summary>
        /// Defaults to a remote database workspace, and the ConnectionFileObject setter does not
        /// change it.
        /// </summary>
        private esriWorkspaceType _workspaceType = esriWorkspaceType.esriRemoteDatabaseWorkspace;
        private IPropertySet _metadata;

        public DEGisqConnectionFileClass()
        {
            GetVersion();
        }

        public DEGisqConnectionFileClass(GxGisqConnectionFileClass connFileObject)
        {
            GetVersion();
            // Assigning through the property runs the copy logic in its setter, so an element
            // built this way is filled at once.
            ConnectionFileObject = connFileObject;
        }

        private void GetVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            _majorVersion = version.Major;
            _minorVersion = version.Minor;
            _bugfixVersion = version.Build;
        }

        public GxGisqConnectionFileClass ConnectionFileObject
        {
            set
            {
                _connFileObject = value;
                // Assigning null only clears the reference; values copied from an earlier object
                // stay in their fields.
                if (value != null)
                {
                    _catalogPath = _connFileObject.FullName;
                    // Children are rebuilt whenever the catalog object has a child list.
                    if (_connFileObject.Children != null)
                    {
                        _children = new ArrayClass();
                        IGxObject gxObject;
                        // Drains the catalog object's child enumerator, adding each child in the
                        // order Next yields it until Next returns null.
                        while ((gxObject = _connFileObject.Children.Next()) != null)
                        {
                            _children.Add(gxObject);
                        }
                    }
                    // Expanded means a non-empty child list; when the catalog object had no child
                    // list, _children keeps its earlier value and that value decides this.
                    _childrenExpanded = _children != null && _children.Count > 0;
                    _name = _connFileObject.Name;
                    _connectionProperties = _connFileObject.Workspace.ConnectionProperties;
                    // The connection string is reset to empty on every assignment, so the
                    // connection is described only by the property set taken from the workspace.
                    _connectionString = "";
                    // The factory's class ID comes back as a UID whose Value is turned into a
                    // string and parsed as a Guid, which the helper then maps to the ProgID stored
                    // below.
                    var guid = new Guid(_connFileObject.Workspace.WorkspaceFactory.GetClassID().Value.ToString());
                    string progId;
                    GISquirrelUtilities.ProgIDFromCLSID(ref guid, out progId);
                    _workspaceFactoryProgId = progId;
                    _metadata = _connFileObject.Metadata;
                }
            }
        }

        public override void Assign(IClone src)
        {
            base.Assign(src);
        }

        public override IClone Clone()
        {
            return base.Clone();
        }

        public override bool IsEqual(IClone other)
        {
            return base.IsEqual(other);
        }

        public override bool IsIdentical(IClone other)
        {
            return base.IsIdentical(other);
        }

        public override string CatalogPath
        {
            get { return _catalogPath; }
            set { _catalogPath = value; }
        }

        public override IArray Children
        {
            get { return _children; }
            set { _children = value; }
        }

        public override bool ChildrenExpanded
        {
            get { return _childrenExpanded; }
            set { _childrenExpanded = value; }
        }

        public override bool FullPropsRetrieved
        {
            get { return _fullPropsRetrieved; }
            set { _fullPropsRetrieved = value; }
        }

        public override string GetBaseName()
        {
            if (_connFileObject != null)
            {
                return _connFileObject.BaseName;
            }
            return base.GetBaseName();
        }

        public override string GetExtension()
        {
            if (_connFileObject != null)
            {
                // Path.GetExtension keeps the dot: for a path ending in Site.abc this returns
                // ".abc", GetFile returns "Site" and GetPath the whole path.
                return Path.GetExtension(_connFileObject.FullName);
            }
            return base.GetExtension();
        }

        public override string GetFile()
        {
            if (_connFileObject != null)
            {
                return Path.GetFileNameWithoutExtension(_connFileObject.FullName);
            }
            return base.GetFile();
        }

        public override string GetPath()
        {
            if (_connFileObject != null)
            {
                return _connFileObject.FullName;
            }
            return base.GetPath();
        }

        public override bool MetadataRetrieved
        {
            get { return _metadataRetrieved; }
            set { _metadataRetrieved = value; }
        }

        public override string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public override string Type
        {
            get
            {
                return base.Type;
            }
            set
            {
                base.Type = value;
            }
        }

        public override IPropertySet ConnectionProperties
        {
            get { return _connectionProperties; }
            set { _connectionProperties = value; }
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        public override IArray Domains
        {
            get { return _domains; }
            set { _domains = value; }
        }

        public override string WorkspaceFactoryProgID
        {
            get { return _workspaceFactoryProgId; }
            set { _workspaceFactoryProgId = value; }
        }

        public override esriWorkspaceType WorkspaceType
        {
            get { return _workspaceType; }
            set { _workspaceType = value; }
        }

        /// <summary>
        /// The explicit IDEWorkspace members forward to the public overrides, so both routes read
        /// and write the same fields.
        /// </summary>
        IPropertySet IDEWorkspace.ConnectionProperties
        {
            get { return ConnectionProperties; }
            set { ConnectionProperties = value; }
        }

        string IDEWorkspace.ConnectionString
        {
            get { return ConnectionString; }
            set { ConnectionString = value; }
        }

        IArray IDEWorkspace.Domains
        {
            get { return Domains; }
            set { Domains = value; }
        }

        string IDEWorkspace.WorkspaceFactoryProgID
        {
            get { return WorkspaceFactoryProgID; }
            set { WorkspaceFactoryProgID = value; }
        }

        esriWorkspaceType IDEWorkspace.WorkspaceType
        {
            get { return WorkspaceType; }
            set { WorkspaceType = value; }
        }

        public override int BugfixVersion
        {
            get { return _bugfixVersion; }
        }

        public override int MajorVersion
        {
            get { return _majorVersion; }
        }

        public override int MinorVersion
        {
            get { return _minorVersion; }
        }

        public override bool CurrentRelease
        {
            get { return base.CurrentRelease; }
        }

        public override string Realm
        {
            get { return base.Realm; }
            set
            {
                base.Realm = value;
            }
        }

        /// <summary>
        /// Looks up a public instance property by its exact, case-sensitive name through reflection
        /// and returns its current value, e.g. Describe("Name") yields _name; an unknown name gives
        /// null. Explicit interface members are not public, so only the public overrides can be
        /// found this way.
        /// </summary>
        public override object Describe(string name)
        {
            var property = GetType().GetProperty(name);
            if (property != null)
            {
                return property.GetValue(this, null);
            }
            return null;
        }

        public override IGPDataType DataType
        {
            get { return base.DataType; }
        }

        public override void Empty()
        {
            // Only the name is cleared, which is enough for IsEmpty to report true; all other
            // fields keep their values.
            _name = null;
        }

        public override string GetAsText()
        {
            return _name;
        }

        public override bool IsEmpty()
        {
            // Both null and the empty string count as empty.
            return string.IsNullOrEmpty(_name);
        }

        public override IGPMessage SetAsText(string text)
        {
            // The message is built before the assignment so it captures the old name: with _name
            // "A" and text "B" it reads Name changed from 'A' to 'B'.
            var message = new GPMessageClass { Description = $"Name changed from '{_name}' to '{text}'", Type = esriGPMessageType.esriGPMessageTypeInformative };
            _name = text;
            return message;
        }

        public override IPropertySet Metadata
        {
            get { return _metadata; }
            set { _metadata = value; }
        }

        public override void Synchronize(esriMetadataSyncAction action, int interval)
        {
            // With a catalog object set, synchronization goes to it and returns early so the base
            // class does not also run.
            if (_connFileObject != null)
            {
                _connFileObject.Synchronize(action, interval);
                return;
            }
            base.Synchronize(action, interval);
        }

        public override void GetClassID(out Guid pClassID)
        {
            base.GetClassID(out pClassID);
        }

        public override void GetSizeMax(out _ULARGE_INTEGER pcbSize)
        {
            base.GetSizeMax(out pcbSize);
        }

        public override void IsDirty()
        {
            base.IsDirty();
        }

        public override void Load(IStream pstm)
        {
            // Stream loading and saving forward unchanged, so what is persisted is decided by the
            // base class.
            base.Load(pstm);
        }

        public override void Save(IStream pstm, int fClearDirty)
        {
            base.Save(pstm, fClearDirty);
        }

        void IPersist.GetClassID(out Guid pClassID)
        {
            // The explicit IPersist member routes to the public override, which in turn asks the
            // base class.
            GetClassID(out pClassID);
        }

        public override void Deserialize(IXMLSerializeData data)
        {
            base.Deserialize(data);
        }

        public override void Serialize(IXMLSerializeData data)
        {
            base.Serialize(data);
        }

    }
}

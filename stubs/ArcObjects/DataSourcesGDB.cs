// Stand-in for the host's ESRI.ArcGIS.DataSourcesGDB namespace (ArcObjects is not available here): only the
// types and members the add-in uses. Members no runnable job reaches throw NotImplementedException.
// In-memory workspaces keep their feature classes' rows and record the edits of an edit session.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Stub;

namespace ESRI.ArcGIS.DataSourcesGDB
{
    /// <summary>
    /// Create makes a workspace (replacing one of the same name); OpenFromFile and the name's Open
    /// give it back by name. All instances share the workspaces.
    /// </summary>
    public class InMemoryWorkspaceFactoryClass : IWorkspaceFactory
    {
        private static readonly Dictionary<string, InMemoryWorkspace> _workspaces = new Dictionary<string, InMemoryWorkspace>(StringComparer.OrdinalIgnoreCase);

        public virtual IWorkspaceName Create(string parentDirectory, string Name, IPropertySet ConnectionProperties, int hWnd)
        {
            _workspaces[Name] = new InMemoryWorkspace(this, Name);
            return new WorkspaceNameClass { PathName = Name, Factory = this };
        }

        public virtual IWorkspace OpenFromFile(string FileName, int hWnd) { return _workspaces[FileName]; }
        public virtual UID GetClassID() { throw new NotImplementedException(); }
        public virtual IWorkspaceName GetWorkspaceName(string parentDirectory, IFileNames FileNames) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// A file geodatabase is kept in memory as well; Create makes its folder.
    /// </summary>
    public class FileGDBWorkspaceFactoryClass : InMemoryWorkspaceFactoryClass
    {
        public override IWorkspaceName Create(string parentDirectory, string Name, IPropertySet ConnectionProperties, int hWnd)
        {
            string path = System.IO.Path.Combine(parentDirectory, Name);
            System.IO.Directory.CreateDirectory(path);
            return base.Create(parentDirectory, path, ConnectionProperties, hWnd);
        }
    }

    /// <summary>
    /// Edits are allowed in and out of an edit session; those within the session are recorded per
    /// feature class as inserts, updates and deletes (an insert later updated stays an insert, an
    /// insert later deleted is no change). The record stays readable after StopEditing until the next
    /// StartEditing. StopEditing(false) gives the rows back as they were at StartEditing.
    /// </summary>
    internal class InMemoryWorkspace : IWorkspace, IFeatureWorkspace, IWorkspaceEdit, IWorkspaceEdit2, IDataChangesEx
    {
        private readonly IWorkspaceFactory _factory;
        private readonly string _name;
        private readonly Dictionary<string, InMemoryFeatureClass> _classes = new Dictionary<string, InMemoryFeatureClass>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<int>[]> _changes = new Dictionary<string, HashSet<int>[]>();
        private Dictionary<InMemoryFeatureClass, SortedDictionary<int, object[]>> _saved;
        private bool _editing;

        public InMemoryWorkspace(IWorkspaceFactory factory, string name)
        {
            _factory = factory;
            _name = name;
        }

        // An in-memory workspace has no path and no connection properties.
        public string PathName { get { return string.Empty; } }
        public IPropertySet ConnectionProperties { get { return new PropertySetClass(); } }
        public IWorkspaceFactory WorkspaceFactory { get { return _factory; } }
        public IEnumDatasetName get_DatasetNames(esriDatasetType DatasetType) { return new Seq(_classes.Values.Select(c => c.FullName)); }
        public IEnumDataset get_Datasets(esriDatasetType DatasetType) { return new Seq(_classes.Values); }
        public IFeatureClass OpenFeatureClass(string Name) { return _classes[Name]; }

        public IFeatureClass CreateFeatureClass(string Name, IFields Fields, UID CLSID, UID EXTCLSID, esriFeatureType FeatureType, string ShapeFieldName, string ConfigKeyword)
        {
            if (_classes.ContainsKey(Name))
                throw new ArgumentException(string.Format("{0} already has a feature class {1}", _name, Name));
            return _classes[Name] = new InMemoryFeatureClass(this, Name, Fields, ShapeFieldName);
        }

        public void StartEditing(bool withUndoRedo)
        {
            _saved = _classes.Values.ToDictionary(c => c, c => new SortedDictionary<int, object[]>(c.Rows));
            _changes.Clear();
            _editing = true;
        }

        public void StopEditing(bool saveEdits)
        {
            if (!saveEdits)
            {
                foreach (var saved in _saved)
                    saved.Key.Rows = saved.Value;
                _changes.Clear();
            }
            _editing = false;
        }

        // Edit operations only group edits for undo, which the stand-in does not keep.
        public void StartEditOperation() { }
        public void StopEditOperation() { }

        internal void Record(string className, esriDifferenceType type, int oid)
        {
            if (!_editing)
                return;
            HashSet<int>[] changes;
            if (!_changes.TryGetValue(className, out changes))
                _changes[className] = changes = new[] { new HashSet<int>(), new HashSet<int>(), new HashSet<int>() };
            if (type == esriDifferenceType.esriDifferenceTypeInsert)
                changes[0].Add(oid);
            else if (type == esriDifferenceType.esriDifferenceTypeUpdateNoChange)
            {
                if (!changes[0].Contains(oid))
                    changes[1].Add(oid);
            }
            else if (!changes[0].Remove(oid))
            {
                changes[1].Remove(oid);
                changes[2].Add(oid);
            }
        }

        public IDataChangesEx get_EditDataChanges(esriEditDataChangesType editChangeType) { return this; }

        public IEnumBSTR ModifiedClasses
        {
            get { return new Seq(_changes.Where(c => c.Value.Any(ids => ids.Count > 0)).Select(c => c.Key)); }
        }

        public IFIDSet get_ChangedIDs(string className, esriDifferenceType DiffType)
        {
            var set = new FIDSetClass();
            int kind = DiffType == esriDifferenceType.esriDifferenceTypeInsert ? 0
                : DiffType == esriDifferenceType.esriDifferenceTypeUpdateNoChange ? 1
                : DiffType == esriDifferenceType.esriDifferenceTypeDeleteNoChange ? 2 : -1;
            HashSet<int>[] changes;
            if (kind >= 0 && _changes.TryGetValue(className, out changes))
                foreach (int id in changes[kind])
                    set.Add(id);
            return set;
        }
    }

    /// <summary>
    /// Rows by object ID; CreateFeature gives the next ID, Store keeps a copy of the values.
    /// </summary>
    internal class InMemoryFeatureClass : FeatureClassBase
    {
        private readonly InMemoryWorkspace _workspace;
        private int _nextOid = 1;
        internal SortedDictionary<int, object[]> Rows = new SortedDictionary<int, object[]>();

        public InMemoryFeatureClass(InMemoryWorkspace workspace, string name, IFields fields, string shapeFieldName)
            : base(name, fields, Enumerable.Range(0, fields.FieldCount).First(i => fields.get_Field(i).Type == esriFieldType.esriFieldTypeOID), fields.FindField(shapeFieldName), workspace)
        {
            _workspace = workspace;
        }

        public override string Category { get { return "In Memory Feature Class"; } }

        public override IEnvelope Extent
        {
            get
            {
                var extent = new EnvelopeClass { SpatialReference = SpatialReference };
                foreach (object[] values in Rows.Values)
                {
                    var shape = values[ShapeIndex] as IGeometry;
                    if (shape != null && !shape.IsEmpty)
                        extent.Union(shape.Envelope);
                }
                return extent;
            }
        }

        /// <summary>
        /// All features in object ID order; a where clause is not supported.
        /// </summary>
        public override IFeatureCursor Search(IQueryFilter filter, bool Recycling)
        {
            if (filter != null && !string.IsNullOrEmpty(filter.WhereClause))
                throw new NotSupportedException("The in-memory stand-in does not evaluate where clauses");
            return new FeatureCursor(Rows.Keys.ToList().Where(Rows.ContainsKey).Select(GetFeature));
        }

        public override IFeature GetFeature(int ID)
        {
            object[] values;
            if (!Rows.TryGetValue(ID, out values))
                throw new ArgumentException(string.Format("{0} has no feature {1}", Name, ID));
            return new Row(this, Row.Copy(values));
        }

        public override IFeature CreateFeature()
        {
            return new Row(this) { OID = _nextOid++ };
        }

        internal override void Store(Row row)
        {
            bool inserted = !Rows.ContainsKey(row.OID);
            Rows[row.OID] = Row.Copy(row.Values);
            _workspace.Record(Name, inserted ? esriDifferenceType.esriDifferenceTypeInsert : esriDifferenceType.esriDifferenceTypeUpdateNoChange, row.OID);
        }

        internal override void Delete(Row row)
        {
            if (Rows.Remove(row.OID))
                _workspace.Record(Name, esriDifferenceType.esriDifferenceTypeDeleteNoChange, row.OID);
        }
    }

    public class SdeWorkspaceFactoryClass : IWorkspaceFactory
    {
        public virtual IWorkspaceName Create(string parentDirectory, string Name, IPropertySet ConnectionProperties, int hWnd) { throw new NotImplementedException(); }
        public virtual UID GetClassID() { throw new NotImplementedException(); }
        public virtual IWorkspaceName GetWorkspaceName(string parentDirectory, IFileNames FileNames) { throw new NotImplementedException(); }
        public virtual IWorkspace OpenFromFile(string FileName, int hWnd) { throw new NotImplementedException(); }
    }
}

// Stand-in for the host's ESRI.ArcGIS.Geodatabase namespace (ArcObjects is not available here): feature
// classes, rows and cursors as the host gives them, and the plug-in workspace factory that turns a
// plug-in data source's helpers into workspaces and feature classes.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Stub;

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>
    /// What the stand-in feature classes share: fields with the object ID and shape among them,
    /// dataset and geodataset members, and counting by searching.
    /// </summary>
    public abstract class FeatureClassBase : IFeatureClass, IDataset, IGeoDataset, ITable
    {
        internal readonly int OidIndex, ShapeIndex;

        protected FeatureClassBase(string name, IFields fields, int oidIndex, int shapeIndex, IWorkspace workspace)
        {
            if (fields == null)
                throw new ArgumentException("The dataset gives no fields: " + name);
            Name = name;
            Fields = fields;
            OidIndex = oidIndex;
            ShapeIndex = shapeIndex;
            Workspace = workspace;
        }

        public virtual string Name { get; }
        public virtual string AliasName { get { return Name; } }
        public virtual IFields Fields { get; }
        public virtual IWorkspace Workspace { get; }
        public abstract string Category { get; }
        public virtual int FindField(string Name) { return Fields.FindField(Name); }
        public virtual bool HasOID { get { return OidIndex >= 0; } }
        public virtual string OIDFieldName { get { return HasOID ? Fields.get_Field(OidIndex).Name : string.Empty; } }
        public virtual string ShapeFieldName { get { return Fields.get_Field(ShapeIndex).Name; } }
        public virtual esriGeometryType ShapeType { get { return Fields.get_Field(ShapeIndex).GeometryDef.GeometryType; } }
        public virtual ISpatialReference SpatialReference { get { return Fields.get_Field(ShapeIndex).GeometryDef.SpatialReference; } }
        public abstract IEnvelope Extent { get; }

        // Shape length and area are not kept as fields.
        public virtual IField AreaField { get { return null; } }
        public virtual IField LengthField { get { return null; } }

        public virtual IName FullName
        {
            get
            {
                return new FeatureClassNameClass
                {
                    Name = Name,
                    WorkspaceName = new WorkspaceNameClass { PathName = Workspace.PathName, Factory = Workspace.WorkspaceFactory }
                };
            }
        }

        public abstract IFeatureCursor Search(IQueryFilter filter, bool Recycling);
        public abstract IFeature GetFeature(int ID);

        public virtual int FeatureCount(IQueryFilter QueryFilter)
        {
            int count = 0;
            IFeatureCursor cursor = Search(QueryFilter, true);
            while (cursor.NextFeature() != null)
                count++;
            return count;
        }

        public virtual IFeature CreateFeature() { throw new NotSupportedException(Name + " is read-only"); }
        internal virtual void Store(Row row) { throw new NotSupportedException(Name + " is read-only"); }
        internal virtual void Delete(Row row) { throw new NotSupportedException(Name + " is read-only"); }
    }

    /// <summary>
    /// A feature: values by field index, the object ID and the shape among them; DBNull for no value.
    /// </summary>
    internal class Row : IFeature
    {
        private readonly FeatureClassBase _featureClass;
        internal readonly object[] Values;

        internal Row(FeatureClassBase featureClass, object[] values = null)
        {
            _featureClass = featureClass;
            Values = values ?? Enumerable.Repeat((object)DBNull.Value, featureClass.Fields.FieldCount).ToArray();
        }

        public IFields Fields { get { return _featureClass.Fields; } }
        public object get_Value(int Index) { return Values[Index]; }
        public void set_Value(int Index, object Value) { Values[Index] = Value; }
        public Indexed<object> Value { get { return new Indexed<object>(get_Value, set_Value); } }
        public bool HasOID { get { return _featureClass.HasOID; } }

        public int OID
        {
            get { return HasOID ? Convert.ToInt32(Values[_featureClass.OidIndex]) : -1; }
            set { Values[_featureClass.OidIndex] = value; }
        }

        public IGeometry Shape
        {
            get { return Values[_featureClass.ShapeIndex] as IGeometry; }
            set
            {
                // A geometry without a spatial reference is taken to be in the class's.
                if (value != null && value.SpatialReference == null)
                    value.SpatialReference = _featureClass.SpatialReference;
                Values[_featureClass.ShapeIndex] = value;
            }
        }

        public void Store() { _featureClass.Store(this); }
        public void Delete() { _featureClass.Delete(this); }

        /// <summary>
        /// The values with copies of the geometries, so that stored rows share no geometry.
        /// </summary>
        internal static object[] Copy(object[] values)
        {
            return values.Select(v => v is IClone ? ((IClone)v).Clone() : v).ToArray();
        }
    }

    internal class FeatureCursor : IFeatureCursor, ICursor
    {
        private readonly IEnumerator<IFeature> _features;

        public FeatureCursor(IEnumerable<IFeature> features) { _features = features.GetEnumerator(); }

        public IFeature NextFeature() { return _features.MoveNext() ? _features.Current : null; }
    }

    /// <summary>
    /// The selection of a feature layer: nothing selects features in the stand-in host, so it is empty.
    /// </summary>
    internal class SelectionSet : ISelectionSet
    {
        public int Count { get { return 0; } }
        public void Search(IQueryFilter pQueryFilter, bool Recycling, out ICursor ppCursor) { ppCursor = new FeatureCursor(Enumerable.Empty<IFeature>()); }
    }

    public class FeatureClassNameClass : IDatasetName, IName
    {
        public virtual string Name { get; set; }
        public virtual IWorkspaceName WorkspaceName { get; set; }
        public virtual string NameString { get; set; }
        public virtual object Open() { return ((IFeatureWorkspace)((IName)WorkspaceName).Open()).OpenFeatureClass(Name); }
    }

    /// <summary>
    /// The host's workspace factory for a plug-in data source: OpenFromFile opens the path the helper
    /// accepts as a workspace; its datasets are read through the helper's workspace, dataset and
    /// cursor helpers.
    /// </summary>
    public class PlugInWorkspaceFactory : IWorkspaceFactory
    {
        public PlugInWorkspaceFactory(IPlugInWorkspaceFactoryHelper helper) { Helper = helper; }

        public IPlugInWorkspaceFactoryHelper Helper { get; }

        public virtual IWorkspace OpenFromFile(string FileName, int hWnd)
        {
            if (!Helper.IsWorkspace(FileName))
                throw new ArgumentException(string.Format("{0} is not a {1} workspace", FileName, Helper.DataSourceName));
            return new PlugInWorkspace(this, FileName, Helper.OpenWorkspace(FileName));
        }

        public virtual UID GetClassID() { return Helper.WorkspaceFactoryTypeID; }

        public virtual IWorkspaceName GetWorkspaceName(string parentDirectory, IFileNames FileNames)
        {
            string path = Helper.GetWorkspaceString(parentDirectory, FileNames);
            return path == null ? null : new WorkspaceNameClass { PathName = path, Factory = this };
        }

        public virtual IWorkspaceName Create(string parentDirectory, string Name, IPropertySet ConnectionProperties, int hWnd)
        {
            throw new NotSupportedException("Plug-in workspaces are not created by the factory");
        }
    }

    internal class PlugInWorkspace : IWorkspace, IFeatureWorkspace
    {
        internal readonly PlugInWorkspaceFactory Factory;
        private readonly IPlugInWorkspaceHelper _helper;

        public PlugInWorkspace(PlugInWorkspaceFactory factory, string path, IPlugInWorkspaceHelper helper)
        {
            Factory = factory;
            PathName = path;
            _helper = helper;
        }

        public string PathName { get; }
        public IWorkspaceFactory WorkspaceFactory { get { return Factory; } }

        public IPropertySet ConnectionProperties
        {
            get
            {
                var properties = new PropertySetClass();
                properties.SetProperty("DATABASE", PathName);
                return properties;
            }
        }

        private IEnumerable<IPlugInDatasetInfo> Infos(esriDatasetType type)
        {
            IArray infos = _helper.get_DatasetNames(type);
            for (int i = 0; infos != null && i < infos.Count; i++)
                yield return (IPlugInDatasetInfo)infos.get_Element(i);
        }

        public IEnumDatasetName get_DatasetNames(esriDatasetType DatasetType)
        {
            return new Seq(Infos(DatasetType).Select(i => new FeatureClassNameClass
            {
                Name = i.LocalDatasetName,
                WorkspaceName = new WorkspaceNameClass { PathName = PathName, Factory = Factory }
            }));
        }

        public IEnumDataset get_Datasets(esriDatasetType DatasetType)
        {
            return new Seq(Infos(DatasetType).Select(i => Open(i.LocalDatasetName)));
        }

        /// <summary>
        /// Opens a dataset the workspace lists, by its local or its unqualified name.
        /// </summary>
        public IFeatureClass OpenFeatureClass(string Name)
        {
            if (!Infos(esriDatasetType.esriDTAny).Any(i => i.LocalDatasetName == Name || i.LocalDatasetName.EndsWith("." + Name)))
                throw new ArgumentException(string.Format("{0} has no dataset {1}", PathName, Name));
            return Open(Name);
        }

        private IFeatureClass Open(string Name)
        {
            IPlugInDatasetHelper dataset = _helper.OpenDataset(Name);
            if (dataset == null)
                throw new ArgumentException(string.Format("{0} has no dataset {1}", PathName, Name));
            return new PlugInFeatureClass(this, dataset, dataset.get_ClassIndex(Name));
        }

        public IFeatureClass CreateFeatureClass(string Name, IFields Fields, UID CLSID, UID EXTCLSID, esriFeatureType FeatureType, string ShapeFieldName, string ConfigKeyword)
        {
            throw new NotSupportedException("Plug-in workspaces are read-only");
        }
    }

    internal class PlugInFeatureClass : FeatureClassBase
    {
        private readonly IPlugInDatasetHelper _dataset;
        private readonly int _classIndex;

        public PlugInFeatureClass(PlugInWorkspace workspace, IPlugInDatasetHelper dataset, int classIndex)
            : base(dataset.get_ClassName(classIndex), dataset.get_Fields(classIndex), dataset.get_OIDFieldIndex(classIndex), dataset.get_ShapeFieldIndex(classIndex), workspace)
        {
            _dataset = dataset;
            _classIndex = classIndex;
        }

        public override string Category
        {
            get { return ((PlugInWorkspace)Workspace).Factory.Helper.get_DatasetDescription(esriDatasetType.esriDTFeatureClass); }
        }

        public override esriGeometryType ShapeType { get { return ((IPlugInDatasetInfo)_dataset).GeometryType; } }
        public override IEnvelope Extent { get { return _dataset.Bounds; } }

        /// <summary>
        /// The helper's row count when there is no where clause and it has one; else counted.
        /// </summary>
        public override int FeatureCount(IQueryFilter QueryFilter)
        {
            var fastCount = _dataset as IPlugInFastRowCount;
            if (fastCount != null && (QueryFilter == null || string.IsNullOrEmpty(QueryFilter.WhereClause)))
                return fastCount.RowCount;
            return base.FeatureCount(QueryFilter);
        }

        public override IFeatureCursor Search(IQueryFilter filter, bool Recycling)
        {
            return new FeatureCursor(Fetch(_dataset.FetchAll(_classIndex, filter == null ? null : filter.WhereClause, FieldMap()), Recycling));
        }

        public override IFeature GetFeature(int ID)
        {
            IFeature feature = Fetch(_dataset.FetchByID(_classIndex, ID, FieldMap()), false).FirstOrDefault();
            if (feature == null)
                throw new ArgumentException(string.Format("{0} has no feature {1}", Name, ID));
            return feature;
        }

        /// <summary>
        /// Every field is fetched: entry i holds field index i.
        /// </summary>
        private int[] FieldMap()
        {
            return Enumerable.Range(0, Fields.FieldCount).ToArray();
        }

        /// <summary>
        /// Reads the cursor helper, which stands on its first record when created: values and object
        /// ID (-1 when finished or failed), then the shape into one geometry the helper fills each
        /// time. A recycling search gives the same feature and shape again; otherwise each feature
        /// gets a copy of the shape.
        /// </summary>
        private IEnumerable<IFeature> Fetch(IPlugInCursorHelper cursor, bool recycling)
        {
            if (cursor == null)
                yield break;
            GeometryBase shape = GeometryBase.Create(ShapeType);
            shape.SpatialReference = SpatialReference;
            Row row = null;
            while (!cursor.IsFinished())
            {
                if (row == null || !recycling)
                    row = new Row(this);
                row.OID = cursor.QueryValues(row);
                if (row.OID == -1)
                    yield break;
                cursor.QueryShape(shape);
                row.Shape = recycling ? shape : (IGeometry)shape.Clone();
                try
                {
                    cursor.NextRecord();
                }
                catch (Exception) when (cursor.IsFinished())
                {
                    // The helper ends with an error after the last record.
                }
                yield return row;
            }
        }
    }
}

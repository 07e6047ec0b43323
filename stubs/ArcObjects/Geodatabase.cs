// Stand-in for the host's ESRI.ArcGIS.Geodatabase namespace (ArcObjects is not available here): only the
// types and members the add-in uses. Members no runnable job reaches throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;

namespace ESRI.ArcGIS.Geodatabase
{
    public interface IObjectClass
    {
    }

    public interface IFeatureClass : IObjectClass
    {
        string AliasName { get; }
        IField AreaField { get; }
        IField LengthField { get; }
        int FeatureCount(IQueryFilter QueryFilter);
        IFields Fields { get; }
        int FindField(string Name);
        IFeatureCursor Search(IQueryFilter filter, bool Recycling);
        string ShapeFieldName { get; }
        esriGeometryType ShapeType { get; }
        bool HasOID { get; }
        string OIDFieldName { get; }
        IFeature CreateFeature();
        IFeature GetFeature(int ID);
    }

    public interface IRowBuffer
    {
        object get_Value(int Index);
        void set_Value(int Index, object Value);
        ESRI.ArcGIS.Stub.Indexed<object> Value { get; }
        IFields Fields { get; }
    }

    public interface IFeature : IRowBuffer
    {
        bool HasOID { get; }
        int OID { get; }
        IGeometry Shape { get; set; }
        void Store();
        void Delete();
    }

    public interface IFeatureCursor
    {
        IFeature NextFeature();
    }

    public interface ICursor
    {
    }

    public interface ITable
    {
        IFields Fields { get; }
    }

    public interface IQueryFilter
    {
        string WhereClause { get; set; }
    }

    public interface IField
    {
        string AliasName { get; }
        object DefaultValue { get; }
        IDomain Domain { get; }
        bool Editable { get; }
        IGeometryDef GeometryDef { get; }
        bool IsNullable { get; }
        int Length { get; }
        string Name { get; }
        esriFieldType Type { get; }
        int Precision { get; }
        int Scale { get; }
    }

    public interface IFieldEdit : IField
    {
        new string AliasName { get; set; }
        new object DefaultValue { get; set; }
        new bool IsNullable { get; set; }
        new int Length { get; set; }
        new string Name { get; set; }
        new int Precision { get; set; }
        new int Scale { get; set; }
        new esriFieldType Type { get; set; }
        new IDomain Domain { get; set; }
        new IGeometryDef GeometryDef { get; set; }
    }

    public interface IFieldEdit2 : IFieldEdit
    {
    }

    public interface IFields
    {
        int FieldCount { get; }
        IField get_Field(int Index);
        ESRI.ArcGIS.Stub.Indexed<IField> Field { get; }
        int FindField(string Name);
    }

    public interface IFieldsEdit : IFields
    {
        new int FieldCount { get; set; }
        void AddField(IField Field);
        void set_Field(int i, IField Field);
    }

    public interface IGeometryDef
    {
        esriGeometryType GeometryType { get; }
        ISpatialReference SpatialReference { get; }
    }

    public interface IGeometryDefEdit : IGeometryDef
    {
        new esriGeometryType GeometryType { get; set; }
        bool HasM { get; set; }
        bool HasZ { get; set; }
        new ISpatialReference SpatialReference { get; set; }
    }

    public interface IDataset
    {
        string Category { get; }
        IName FullName { get; }
        string Name { get; }
        IWorkspace Workspace { get; }
    }

    public interface IDatasetName
    {
        string Name { get; set; }
        IWorkspaceName WorkspaceName { get; set; }
    }

    public interface IEnumDataset
    {
        IDataset Next();
    }

    public interface IEnumDatasetName
    {
        IDatasetName Next();
    }

    public interface IWorkspace
    {
        string PathName { get; }
        IPropertySet ConnectionProperties { get; }
        IWorkspaceFactory WorkspaceFactory { get; }
        IEnumDatasetName get_DatasetNames(esriDatasetType DatasetType);
        IEnumDataset get_Datasets(esriDatasetType DatasetType);
    }

    public interface IWorkspaceEdit2
    {
        IDataChangesEx get_EditDataChanges(esriEditDataChangesType editChangeType);
    }

    public interface IDataChanges
    {
    }

    public interface IWorkspaceFactory
    {
        IWorkspaceName Create(string parentDirectory, string Name, IPropertySet ConnectionProperties, int hWnd);
        UID GetClassID();
        IWorkspaceName GetWorkspaceName(string parentDirectory, IFileNames FileNames);
        IWorkspace OpenFromFile(string FileName, int hWnd);
    }

    public interface IWorkspaceName
    {
        string BrowseName { get; set; }
        string Category { get; }
        IPropertySet ConnectionProperties { get; set; }
        string PathName { get; set; }
        string WorkspaceFactoryProgID { get; set; }
    }

    public interface IFeatureWorkspace
    {
        IFeatureClass OpenFeatureClass(string Name);
        IFeatureClass CreateFeatureClass(string Name, IFields Fields, UID CLSID, UID EXTCLSID, esriFeatureType FeatureType, string ShapeFieldName, string ConfigKeyword);
    }

    public interface IWorkspaceEdit
    {
        void StartEditing(bool withUndoRedo);
        void StopEditing(bool saveEdits);
        void StartEditOperation();
        void StopEditOperation();
    }

    public interface IFIDSet
    {
        void Add(int id);
        int Count();
        void Next(out int id);
        void Reset();
    }

    public interface IIndex
    {
    }

    public interface IIndexEdit
    {
        IFields Fields { set; }
        bool IsUnique { set; }
        string Name { set; }
    }

    public interface IIndexes
    {
    }

    public interface IIndexesEdit
    {
        void AddIndex(IIndex Index);
    }

    public interface IDomain
    {
        esriFieldType FieldType { get; }
        esriMergePolicyType MergePolicy { get; }
        esriSplitPolicyType SplitPolicy { get; }
        string Name { get; }
        esriDomainType Type { get; }
    }

    public interface ICodedValueDomain
    {
        int CodeCount { get; }
        string get_Name(int Index);
        object get_Value(int Index);
    }

    public interface IRangeDomain
    {
        object MaxValue { get; }
        object MinValue { get; }
    }

    public interface IEnumFieldError
    {
    }

    public interface IObjectClassDescription
    {
        IFields RequiredFields { get; }
    }

    public interface IPlugInCursorHelper
    {
        int QueryValues(IRowBuffer row);
        void QueryShape(IGeometry geometry);
        bool IsFinished();
        void NextRecord();
    }

    public interface IPlugInDatasetHelper
    {
        int ClassCount { get; }
        int get_ClassIndex(string Name);
        string get_ClassName(int Index);
        IFields get_Fields(int ClassIndex);
        int get_OIDFieldIndex(int ClassIndex);
        int get_ShapeFieldIndex(int ClassIndex);
        IEnvelope Bounds { get; }
        IPlugInCursorHelper FetchAll(int ClassIndex, string WhereClause, object FieldMap);
        IPlugInCursorHelper FetchByID(int ClassIndex, int ID, object FieldMap);
        IPlugInCursorHelper FetchByEnvelope(int ClassIndex, IEnvelope env, bool strictSearch, string WhereClause, object FieldMap);
    }

    public interface IPlugInDatasetHelper2 : IPlugInDatasetHelper
    {
        IPlugInCursorHelper FetchWithFilter(int ClassIndex, IEnvelope env, bool strictSearch, string WhereClause, IFIDSet FIDSet, object FieldMap);
    }

    public interface IPlugInDatasetInfo
    {
        string LocalDatasetName { get; }
        esriDatasetType DatasetType { get; }
        esriGeometryType GeometryType { get; }
        string ShapeFieldName { get; }
    }

    public interface IPlugInFastRowCount
    {
        int RowCount { get; }
    }

    public interface IPlugInFileOperations
    {
        bool CanCopy();
        bool CanDelete();
        bool CanRename();
        void Copy(string copyName, IWorkspace copyWorkspace);
        void Delete();
        string Rename(string Name);
    }

    public interface IPlugInIndexInfo
    {
        IIndexes get_Indexes(int ClassIndex);
    }

    public interface IPlugInIndexManager
    {
        void AddIndex(int ClassIndex, IIndex Index);
        void DeleteIndex(int ClassIndex, IIndex Index);
    }

    public interface IPlugInMetadata
    {
        bool CanEditMetadata { get; }
        void set_Metadata(string localName, IPropertySet Metadata);
    }

    public interface IPlugInWorkspaceHelper
    {
        bool OIDIsRecordNumber { get; }
        bool RowCountIsCalculated { get; }
        IArray get_DatasetNames(esriDatasetType DatasetType);
        IPlugInDatasetHelper OpenDataset(string localName);
        INativeType get_NativeType(esriDatasetType DatasetType, string localName);
    }

    public interface IPlugInWorkspaceHelper2
    {
        bool CanAddIndex { get; }
        bool CanDeleteIndex { get; }
        bool IsReadOnly { get; }
    }

    public interface INativeType
    {
        string Description { get; }
        UID TypeID { get; }
    }

    public interface INativeTypeInfo
    {
        INativeType NativeType { get; }
    }

    public interface IDataElement
    {
        string CatalogPath { get; set; }
        IArray Children { get; set; }
        bool ChildrenExpanded { get; set; }
        bool FullPropsRetrieved { get; set; }
        bool MetadataRetrieved { get; set; }
        IPropertySet Metadata { get; set; }
        string Name { get; set; }
        string Type { get; set; }
        string GetBaseName();
        string GetExtension();
        string GetFile();
        string GetPath();
    }

    public interface IDEBrowseOptions
    {
        bool RetrieveFullProperties { get; set; }
        bool RetrieveMetadata { get; set; }
    }

    public interface IDEWorkspace
    {
        IPropertySet ConnectionProperties { get; set; }
        string ConnectionString { get; set; }
        IArray Domains { get; set; }
        string WorkspaceFactoryProgID { get; set; }
        esriWorkspaceType WorkspaceType { get; set; }
    }

    public interface IDEWorkspace2
    {
        int BugfixVersion { get; }
        int MajorVersion { get; }
        int MinorVersion { get; }
    }

    public interface IDEWorkspace3
    {
        bool CurrentRelease { get; }
        string Realm { get; set; }
    }

    public interface IGPMessage
    {
        string Description { get; set; }
        esriGPMessageType Type { get; set; }
    }

    public interface IGPValue
    {
        IGPDataType DataType { get; }
        void Empty();
        string GetAsText();
        bool IsEmpty();
        IGPMessage SetAsText(string text);
    }

    public interface IGPDataType
    {
    }

    public interface IGPDescribe
    {
        object Describe(string Name);
    }

    public interface IMetadata
    {
        IPropertySet Metadata { get; set; }
        void Synchronize(esriMetadataSyncAction action, int interval);
    }

    public interface IMetadataEdit
    {
        bool CanEditMetadata { get; }
    }

    public interface IObjectClassSchemaEvents
    {
        void OnAddField(string fieldName);
        void OnDeleteField(string fieldName);
        void OnBehaviorChanged();
    }

    public interface IWorkspaceEvents
    {
        void OnCreateDataset(IDataset pDataset);
        void OnDeleteDataset(IDataset pDataset);
        void OnRenameDataset(IDataset pDataset, string oldName, string newName);
    }

    public interface IDataChangesEx : IDataChanges
    {
        IEnumBSTR ModifiedClasses { get; }
        IFIDSet get_ChangedIDs(string className, esriDifferenceType DiffType);
    }

    public interface IGeoDataset
    {
        IEnvelope Extent { get; }
        ISpatialReference SpatialReference { get; }
    }

    public enum esriDatasetType { esriDTAny = 1, esriDTFeatureClass = 5, esriDTTable = 10 }

    public enum esriFieldType { esriFieldTypeSmallInteger = 0, esriFieldTypeInteger = 1, esriFieldTypeSingle = 2, esriFieldTypeDouble = 3, esriFieldTypeString = 4, esriFieldTypeDate = 5, esriFieldTypeOID = 6, esriFieldTypeGeometry = 7, esriFieldTypeBlob = 8, esriFieldTypeRaster = 9, esriFieldTypeGUID = 10, esriFieldTypeGlobalID = 11, esriFieldTypeXML = 12 }

    public enum esriDomainType { esriDTCodedValue = 1, esriDTRange = 2 }

    public enum esriMergePolicyType { esriMPTSumValues = 1, esriMPTAreaWeighted = 2, esriMPTDefaultValue = 3 }

    public enum esriSplitPolicyType { esriSPTGeometryRatio = 1, esriSPTDuplicate = 2, esriSPTDefaultValue = 3 }

    public enum esriDifferenceType { esriDifferenceTypeInsert = 0, esriDifferenceTypeDeleteNoChange = 1, esriDifferenceTypeUpdateNoChange = 2 }

    public enum esriFeatureType { esriFTSimple = 1 }

    public enum esriWorkspaceType { esriRemoteDatabaseWorkspace = 2 }

    public enum esriMetadataSyncAction { }

    public enum esriGPMessageType { esriGPMessageTypeInformative = 0 }

    public enum esriEditDataChangesType { esriEditDataChangesWithinSession = 0 }

    public interface ISelectionSet
    {
        int Count { get; }
        void Search(IQueryFilter pQueryFilter, bool Recycling, out ICursor ppCursor);
    }

    public class QueryFilter : IQueryFilter
    {
        public virtual string WhereClause { get; set; }
    }

    public class QueryFilterClass : QueryFilter
    {
    }

    public class FieldClass : IFieldEdit2
    {
        private string _aliasName;
        private object _defaultValue;
        public virtual string Name { get; set; }
        public virtual string AliasName { get { return _aliasName ?? Name; } set { _aliasName = value; } }
        public virtual object DefaultValue { get { return _defaultValue ?? DBNull.Value; } set { _defaultValue = value; } }
        public virtual bool IsNullable { get; set; } = true;
        public virtual int Length { get; set; }
        public virtual int Precision { get; set; }
        public virtual int Scale { get; set; }
        public virtual esriFieldType Type { get; set; }
        public virtual IDomain Domain { get; set; }
        public virtual IGeometryDef GeometryDef { get; set; }

        /// <summary>
        /// The object ID is kept by the host, every other field is editable.
        /// </summary>
        public virtual bool Editable { get { return Type != esriFieldType.esriFieldTypeOID; } }

        internal FieldClass Copy() { return (FieldClass)MemberwiseClone(); }
    }

    public class FieldsClass : IFieldsEdit, IClone
    {
        private readonly List<IField> _fields = new List<IField>();

        /// <summary>
        /// A new field list with copies of the fields.
        /// </summary>
        public virtual IClone Clone()
        {
            var clone = new FieldsClass();
            foreach (IField field in _fields)
                clone.AddField(field is FieldClass ? ((FieldClass)field).Copy() : field);
            return clone;
        }

        /// <summary>
        /// Setting the count adds empty places or drops the last fields.
        /// </summary>
        public virtual int FieldCount
        {
            get { return _fields.Count; }
            set
            {
                while (_fields.Count < value) _fields.Add(null);
                _fields.RemoveRange(value, _fields.Count - value);
            }
        }

        public virtual void AddField(IField Field) { _fields.Add(Field); }
        public virtual void set_Field(int i, IField Field) { _fields[i] = Field; }
        public virtual IField get_Field(int Index) { return _fields[Index]; }
        public virtual ESRI.ArcGIS.Stub.Indexed<IField> Field { get { return new ESRI.ArcGIS.Stub.Indexed<IField>(get_Field, set_Field); } }

        /// <summary>
        /// The index of the field with this name in any case; -1 when there is none.
        /// </summary>
        public virtual int FindField(string Name)
        {
            return _fields.FindIndex(f => f != null && string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class GeometryDefClass : IGeometryDefEdit
    {
        public virtual esriGeometryType GeometryType { get; set; }
        public virtual ISpatialReference SpatialReference { get; set; }
        public virtual bool HasM { get; set; }
        public virtual bool HasZ { get; set; }
    }

    /// <summary>
    /// Open here ignores WorkspaceFactoryProgID and ConnectionProperties and opens PathName through
    /// the Factory field, so Factory has to be set first. ArcObjects instead creates the workspace
    /// factory from the ProgID.
    /// </summary>
    public class WorkspaceNameClass : IWorkspaceName, IName
    {
        /// <summary>
        /// The factory that opens the workspace by its path name.
        /// </summary>
        internal IWorkspaceFactory Factory;

        public virtual string BrowseName { get; set; }
        public virtual string Category { get; set; }
        public virtual IPropertySet ConnectionProperties { get; set; }
        public virtual string PathName { get; set; }
        public virtual string WorkspaceFactoryProgID { get; set; }
        public virtual object Open() { return Factory.OpenFromFile(PathName, 0); }
        public virtual string NameString { get; set; }
    }

    /// <summary>
    /// A set of object IDs in the order they were added; Next gives -1 after the last one.
    /// </summary>
    public class FIDSet : IFIDSet
    {
        private readonly List<int> _ids = new List<int>();
        private int _next;

        public virtual void Add(int id)
        {
            if (!_ids.Contains(id))
                _ids.Add(id);
        }

        public virtual int Count() { return _ids.Count; }
        public virtual void Next(out int id) { id = _next < _ids.Count ? _ids[_next++] : -1; }
        public virtual void Reset() { _next = 0; }
    }

    public class FIDSetClass : FIDSet
    {
    }

    public class IndexClass : IIndex, IIndexEdit
    {
        public virtual IFields Fields { get; set; }
        public virtual bool IsUnique { get; set; }
        public virtual string Name { get; set; }
    }

    public class IndexesClass : IIndexes, IIndexesEdit
    {
        private readonly List<IIndex> _indexes = new List<IIndex>();
        public virtual void AddIndex(IIndex Index) { _indexes.Add(Index); }
    }

    public class FieldCheckerClass
    {
        /// <summary>
        /// This stub ignores ValidateWorkspace. ArcObjects checks the names against the rules of
        /// that workspace, such as reserved words, name length and invalid leading characters, and
        /// reports each change through Error. Here only characters matched by \W are replaced, and
        /// Error is always null.
        /// </summary>
        public virtual IWorkspace ValidateWorkspace { get; set; }

        /// <summary>
        /// Gives the fields in the same order, a field whose name has characters other than letters,
        /// digits and underscores as a copy with each of them replaced by an underscore.
        /// </summary>
        public virtual void Validate(IFields Fields, out IEnumFieldError Error, out IFields FixedFields)
        {
            var fixedFields = new FieldsClass();
            for (int i = 0; i < Fields.FieldCount; i++)
            {
                IField field = Fields.get_Field(i);
                string name = Regex.Replace(field.Name, @"\W", "_");
                if (name != field.Name)
                {
                    FieldClass copy = ((FieldClass)field).Copy();
                    copy.Name = name;
                    field = copy;
                }
                fixedFields.AddField(field);
            }
            Error = null;
            FixedFields = fixedFields;
        }
    }

    public class FeatureClassDescriptionClass : IObjectClassDescription
    {
        /// <summary>
        /// New OBJECTID and Shape fields (a polygon shape in an unknown coordinate system) on each call.
        /// </summary>
        public virtual IFields RequiredFields
        {
            get
            {
                var fields = new FieldsClass();
                fields.AddField(new FieldClass { Name = "OBJECTID", Type = esriFieldType.esriFieldTypeOID, IsNullable = false });
                fields.AddField(new FieldClass
                {
                    Name = "Shape",
                    Type = esriFieldType.esriFieldTypeGeometry,
                    GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = new UnknownCoordinateSystemClass() }
                });
                return fields;
            }
        }
    }

    public class DEFeatureClass : IDataElement
    {
        public virtual string CatalogPath { get; set; }
        public virtual IArray Children { get; set; }
        public virtual bool ChildrenExpanded { get; set; }
        public virtual bool FullPropsRetrieved { get; set; }
        public virtual bool MetadataRetrieved { get; set; }
        public virtual IPropertySet Metadata { get; set; }
        public virtual string Name { get; set; }
        public virtual string Type { get; set; }
        public virtual string GetBaseName() { throw new NotImplementedException(); }
        public virtual string GetExtension() { throw new NotImplementedException(); }
        public virtual string GetFile() { throw new NotImplementedException(); }
        public virtual string GetPath() { throw new NotImplementedException(); }
        public virtual IFields Fields { get; set; }
        public virtual string AliasName { get; set; }
        public virtual string CLSID { get; set; }
    }

    public class DEFeatureClassClass : DEFeatureClass
    {
    }

    public class GPMessageClass : IGPMessage
    {
        public virtual string Description { get; set; }
        public virtual esriGPMessageType Type { get; set; }
    }

    public class DEWorkspaceClass : IClone, IDataElement, IDEWorkspace2, IDEWorkspace, IDEWorkspace3, IGPDescribe, IGPValue, IMetadata, IPersistStream, IPersist, IXMLSerialize
    {
        public virtual IArray Children { get; set; }
        public virtual IArray Domains { get; set; }
        public virtual IClone Clone() { throw new NotImplementedException(); }
        public virtual IGPDataType DataType { get; set; }
        public virtual IGPMessage SetAsText(string text) { throw new NotImplementedException(); }
        public virtual IPropertySet ConnectionProperties { get; set; }
        public virtual IPropertySet Metadata { get; set; }
        public virtual bool ChildrenExpanded { get; set; }
        public virtual bool CurrentRelease { get; set; }
        public virtual bool FullPropsRetrieved { get; set; }
        public virtual bool IsEmpty() { throw new NotImplementedException(); }
        public virtual bool IsEqual(IClone other) { throw new NotImplementedException(); }
        public virtual bool IsIdentical(IClone other) { throw new NotImplementedException(); }
        public virtual bool MetadataRetrieved { get; set; }
        public virtual esriWorkspaceType WorkspaceType { get; set; }
        public virtual int BugfixVersion { get; set; }
        public virtual int MajorVersion { get; set; }
        public virtual int MinorVersion { get; set; }
        public virtual object Describe(string name) { throw new NotImplementedException(); }
        public virtual string CatalogPath { get; set; }
        public virtual string ConnectionString { get; set; }
        public virtual string GetAsText() { throw new NotImplementedException(); }
        public virtual string GetBaseName() { throw new NotImplementedException(); }
        public virtual string GetExtension() { throw new NotImplementedException(); }
        public virtual string GetFile() { throw new NotImplementedException(); }
        public virtual string GetPath() { throw new NotImplementedException(); }
        public virtual string Name { get; set; }
        public virtual string Realm { get; set; }
        public virtual string Type { get; set; }
        public virtual string WorkspaceFactoryProgID { get; set; }
        public virtual void Assign(IClone src) { throw new NotImplementedException(); }
        public virtual void Deserialize(IXMLSerializeData data) { throw new NotImplementedException(); }
        public virtual void Empty() { throw new NotImplementedException(); }
        public virtual void GetClassID(out Guid pClassID) { throw new NotImplementedException(); }
        public virtual void GetSizeMax(out _ULARGE_INTEGER pcbSize) { throw new NotImplementedException(); }
        public virtual void IsDirty() { throw new NotImplementedException(); }
        public virtual void Load(IStream pstm) { throw new NotImplementedException(); }
        public virtual void Save(IStream pstm, int fClearDirty) { throw new NotImplementedException(); }
        public virtual void Serialize(IXMLSerializeData data) { throw new NotImplementedException(); }
        public virtual void Synchronize(esriMetadataSyncAction action, int interval) { throw new NotImplementedException(); }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    public interface IPlugInWorkspaceFactoryHelper
    {
        UID WorkspaceFactoryTypeID { get; }
        esriWorkspaceType WorkspaceType { get; }
        string DataSourceName { get; }
        bool CanSupportSQL { get; }
        string get_WorkspaceDescription(bool plural);
        string get_DatasetDescription(esriDatasetType DatasetType);
        bool ContainsWorkspace(string parentDirectory, IFileNames fileNames);
        string GetWorkspaceString(string parentDirectory, IFileNames fileNames);
        bool IsWorkspace(string wksString);
        IPlugInWorkspaceHelper OpenWorkspace(string wksString);
    }
}

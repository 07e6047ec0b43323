// Stand-in for the host's ESRI.ArcGIS.Catalog namespace (ArcObjects is not available here): only the
// types and members the add-in uses. Members no runnable job reaches throw NotImplementedException.
using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;

namespace ESRI.ArcGIS.Catalog
{
    public interface IGxObject
    {
        void Attach(IGxObject Parent, IGxCatalog pCatalog);
        string BaseName { get; }
        string Category { get; }
        UID ClassID { get; }
        void Detach();
        string FullName { get; }
        IName InternalObjectName { get; }
        bool IsValid { get; }
        string Name { get; }
        IGxObject Parent { get; }
        void Refresh();
    }

    public interface IGxObjectContainer
    {
        IGxObject AddChild(IGxObject child);
        bool AreChildrenViewable { get; }
        IEnumGxObject Children { get; }
        void DeleteChild(IGxObject child);
        bool HasChildren { get; }
    }

    public interface IGxObjectUI
    {
        UID ContextMenu { get; }
        UID NewMenu { get; }
        int LargeImage { get; }
        int LargeSelectedImage { get; }
        int SmallImage { get; }
        int SmallSelectedImage { get; }
    }

    public interface IGxCatalog
    {
        IGxObject GetObjectFromFullName(string Name, out int numFound);
        void ObjectAdded(IGxObject @object);
        void ObjectChanged(IGxObject @object);
        void ObjectRefreshed(IGxObject @object);
        IGxObject SelectedObject { get; }
        IGxSelection Selection { get; }
    }

    public interface IGxSelection
    {
        int Count { get; }
        void Unselect(IGxObject unselectedObject, object initiator);
        void SetLocation(IGxObject Location, object initiator);
        IEnumGxObject SelectedObjects { get; }
    }

    public interface IGxDataset
    {
        IDataset Dataset { get; }
        IDatasetName DatasetName { get; set; }
        esriDatasetType Type { get; }
    }

    public interface IGxDatabase
    {
        void Disconnect();
        bool IsConnected { get; }
        bool IsRemoteDatabase { get; }
        IWorkspace Workspace { get; }
        IWorkspaceName WorkspaceName { get; set; }
    }

    public interface IGxDatabase2
    {
        void Disconnect();
        bool IsConnected { get; }
        bool IsRemoteDatabase { get; }
        IWorkspace Workspace { get; }
        IWorkspaceName WorkspaceName { get; set; }
        bool IsEnterpriseGeodatabase { get; }
    }

    public interface IGxObjectEdit
    {
        bool CanCopy();
        bool CanDelete();
        bool CanRename();
        void Delete();
        void EditProperties(int hParent);
        void Rename(string newShortName);
    }

    public interface IGxObjectProperties
    {
        void GetPropByIndex(int Index, ref string Name, ref object Value);
        object GetProperty(string Name);
        int PropertyCount { get; }
        void SetProperty(string Name, object Value);
    }

    public interface IGxPasteTarget
    {
        bool CanPaste(IEnumName names, ref bool moveOperation);
        bool Paste(IEnumName names, ref bool moveOperation);
    }

    public interface IGxCachedObjects
    {
        void LoadCachedObjects();
        void ReleaseCachedObjects();
    }

    public interface IGxThumbnail
    {
        stdole.IPicture Thumbnail { get; set; }
    }

    public interface IGxObjectInternalName
    {
        IName InternalObjectName { get; set; }
    }

    public interface IGxDataElement
    {
        IDataElement GetDataElement(IDEBrowseOptions browseOptions);
    }

    public interface IGxDataElementHelper
    {
        void RetrieveDEBaseProperties(IDataElement dataElement);
        void RetrieveDEFullProperties(IDataElement dataElement);
    }

    public interface IGxObjectFactory
    {
        IGxCatalog Catalog { set; }
        IEnumGxObject GetChildren(string parentDir, IFileNames FileNames);
        bool HasChildren(string parentDir, IFileNames FileNames);
        string Name { get; }
    }

    public interface IGxObjectArray
    {
        int Count { get; }
        void Empty();
        void Insert(int Index, IGxObject gxObject);
        IGxObject Item(int Index);
        void Remove(int Index);
    }

    public interface IEnumGxObject
    {
        IGxObject Next();
        void Reset();
    }

    public interface IGxRemoteConnection
    {
        void Connect();
    }

    /// <summary>
    /// This stub declares no members, so its filter classes carry no logic; the ArcObjects
    /// interface has members through which a filter decides which catalog objects are shown or can
    /// be chosen.
    /// </summary>
    public interface IGxObjectFilter
    {
    }

    public interface IGxObjectFilterCollection
    {
        void AddFilter(IGxObjectFilter filter, bool defaultFilter);
    }

    /// <summary>
    /// Count here is a plain settable number that starts at 0 and is tied to no stored items, and
    /// every other member throws; the ArcObjects GxObjectArray keeps the objects inserted, and its
    /// Count follows them.
    /// </summary>
    public class GxObjectArrayClass : IGxObjectArray, IEnumGxObject
    {
        public virtual int Count { get; set; }
        public virtual void Insert(int Index, IGxObject gxObject) { throw new NotImplementedException(); }
        public virtual void Empty() { throw new NotImplementedException(); }
        public virtual IGxObject Item(int Index) { throw new NotImplementedException(); }
        public virtual void Remove(int Index) { throw new NotImplementedException(); }
        public virtual IGxObject Next() { throw new NotImplementedException(); }
        public virtual void Reset() { throw new NotImplementedException(); }
    }

    public class GxRemoteDatabaseFolderClass
    {
        /// <summary>
        /// This stub throws on reading FullName, where the ArcObjects folder gives its catalog
        /// path.
        /// </summary>
        public virtual string FullName { get { throw new NotImplementedException(); } }
    }

    public class GxFilterFeatureClassesClass : IGxObjectFilter
    {

    }

    public class GxFilterLayersClass : IGxObjectFilter
    {

    }

    /// <summary>
    /// Each property here only returns what was last set, or null, false or 0 before any set; none
    /// is worked out from Dataset or DatasetName as in ArcObjects, and Dataset is not opened from
    /// DatasetName. Every method throws.
    /// </summary>
    public class GxDatasetClass : IGxDataset, IGxObject, IGxObjectUI, IGxObjectContainer, IGxObjectProperties, IGxPasteTarget, IGxCachedObjects, IGxObjectEdit, IMetadata, IMetadataEdit, IGxThumbnail, IObjectClassSchemaEvents, IGxObjectInternalName, INativeTypeInfo, IGxDataElement, IGxDataElementHelper
    {
        public virtual IDataElement GetDataElement(IDEBrowseOptions browseOptions) { throw new NotImplementedException(); }
        public virtual IDataset Dataset { get; set; }
        public virtual IDatasetName DatasetName { get; set; }
        public virtual IEnumGxObject Children { get; set; }
        public virtual IGxObject AddChild(IGxObject child) { throw new NotImplementedException(); }
        public virtual IGxObject Parent { get; set; }
        public virtual IName IGxObjectInternalName_InternalObjectName { get; set; }
        public virtual IName InternalObjectName { get; set; }
        public virtual INativeType NativeType { get; set; }
        public virtual IPropertySet Metadata { get; set; }
        public virtual UID ClassID { get; set; }
        public virtual UID ContextMenu { get; set; }
        public virtual UID NewMenu { get; set; }
        public virtual bool AreChildrenViewable { get; set; }
        public virtual bool CanCopy() { throw new NotImplementedException(); }
        public virtual bool CanDelete() { throw new NotImplementedException(); }
        public virtual bool CanEditMetadata { get; set; }
        public virtual bool CanPaste(IEnumName names, ref bool moveOperation) { throw new NotImplementedException(); }
        public virtual bool CanRename() { throw new NotImplementedException(); }
        public virtual bool HasChildren { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual bool Paste(IEnumName names, ref bool moveOperation) { throw new NotImplementedException(); }
        public virtual esriDatasetType Type { get; set; }
        public virtual int LargeImage { get; set; }
        public virtual int LargeSelectedImage { get; set; }
        public virtual int PropertyCount { get; set; }
        public virtual int SmallImage { get; set; }
        public virtual int SmallSelectedImage { get; set; }
        public virtual object GetProperty(string name) { throw new NotImplementedException(); }
        public virtual stdole.IPicture Thumbnail { get; set; }
        public virtual string BaseName { get; set; }
        public virtual string Category { get; set; }
        public virtual string FullName { get; set; }
        public virtual string Name { get; set; }
        public virtual void Attach(IGxObject parent, IGxCatalog pCatalog) { throw new NotImplementedException(); }
        public virtual void Delete() { throw new NotImplementedException(); }
        public virtual void DeleteChild(IGxObject child) { throw new NotImplementedException(); }
        public virtual void Detach() { throw new NotImplementedException(); }
        public virtual void EditProperties(int hParent) { throw new NotImplementedException(); }
        public virtual void GetPropByIndex(int index, ref string name, ref object value) { throw new NotImplementedException(); }
        public virtual void LoadCachedObjects() { throw new NotImplementedException(); }
        public virtual void OnAddField(string fieldName) { throw new NotImplementedException(); }
        public virtual void OnBehaviorChanged() { throw new NotImplementedException(); }
        public virtual void OnDeleteField(string fieldName) { throw new NotImplementedException(); }
        public virtual void Refresh() { throw new NotImplementedException(); }
        public virtual void ReleaseCachedObjects() { throw new NotImplementedException(); }
        public virtual void Rename(string newShortName) { throw new NotImplementedException(); }
        public virtual void RetrieveDEBaseProperties(IDataElement dataElement) { throw new NotImplementedException(); }
        public virtual void RetrieveDEFullProperties(IDataElement dataElement) { throw new NotImplementedException(); }
        public virtual void SetProperty(string name, object value) { throw new NotImplementedException(); }
        public virtual void Synchronize(esriMetadataSyncAction action, int interval) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// IsConnected, Workspace and the other state are stored values that change only when set.
    /// Connect and Disconnect throw, so no call moves the database between connected and
    /// disconnected as the ArcObjects class does.
    /// </summary>
    public class GxDatabaseClass : IGxDatabase, IGxDatabase2, IGxObject, IGxObjectUI, IGxObjectContainer, IGxObjectProperties, IGxObjectWizard, IGxPasteTarget, IGxCachedObjects, IGxObjectEdit, IMetadata, IMetadataEdit, IGxObjectInternalName, INativeTypeInfo, IWorkspaceEvents, IGxRemoteConnection, IGxDataElement, IGxDataElementHelper
    {
        public virtual IDataElement GetDataElement(IDEBrowseOptions browseOptions) { throw new NotImplementedException(); }
        public virtual IEnumGxObject Children { get; set; }
        public virtual IGxObject AddChild(IGxObject child) { throw new NotImplementedException(); }
        public virtual IGxObject Parent { get; set; }
        public virtual IName IGxObjectInternalName_InternalObjectName { get; set; }
        public virtual IName InternalObjectName { get; set; }
        public virtual INativeType NativeType { get; set; }
        public virtual IPropertySet Metadata { get; set; }
        public virtual IWorkspace IGxDatabase2_Workspace { get; set; }
        public virtual IWorkspace Workspace { get; set; }
        public virtual IWorkspaceName IGxDatabase2_WorkspaceName { get; set; }
        public virtual IWorkspaceName WorkspaceName { get; set; }
        public virtual Object GetProperty(String name) { throw new NotImplementedException(); }
        public virtual String BaseName { get; set; }
        public virtual String Category { get; set; }
        public virtual String FullName { get; set; }
        public virtual String Name { get; set; }
        public virtual UID ClassID { get; set; }
        public virtual UID ContextMenu { get; set; }
        public virtual UID NewMenu { get; set; }
        public virtual bool AreChildrenViewable { get; set; }
        public virtual bool CanCopy() { throw new NotImplementedException(); }
        public virtual bool CanDelete() { throw new NotImplementedException(); }
        public virtual bool CanEditMetadata { get; set; }
        public virtual bool CanPaste(IEnumName names, ref bool moveOperation) { throw new NotImplementedException(); }
        public virtual bool CanRename() { throw new NotImplementedException(); }
        public virtual bool HasChildren { get; set; }
        public virtual bool IGxDatabase2_IsConnected { get; set; }
        public virtual bool IGxDatabase2_IsRemoteDatabase { get; set; }
        public virtual bool IsConnected { get; set; }
        public virtual bool IsEnterpriseGeodatabase { get; set; }
        public virtual bool IsRemoteDatabase { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual bool Paste(IEnumName names, ref bool moveOperation) { throw new NotImplementedException(); }
        public virtual int LargeImage { get; set; }
        public virtual int LargeSelectedImage { get; set; }
        public virtual int PropertyCount { get; set; }
        public virtual int SmallImage { get; set; }
        public virtual int SmallSelectedImage { get; set; }
        public virtual void Attach(IGxObject parent, IGxCatalog pCatalog) { throw new NotImplementedException(); }
        public virtual void Connect() { throw new NotImplementedException(); }
        public virtual void Delete() { throw new NotImplementedException(); }
        public virtual void DeleteChild(IGxObject child) { throw new NotImplementedException(); }
        public virtual void Detach() { throw new NotImplementedException(); }
        public virtual void Disconnect() { throw new NotImplementedException(); }
        public virtual void EditProperties(int hParent) { throw new NotImplementedException(); }
        public virtual void GetPropByIndex(int index, ref String name, ref Object value) { throw new NotImplementedException(); }
        public virtual void IGxDatabase2_Disconnect() { throw new NotImplementedException(); }
        public virtual void Invoke(int hParentWnd) { throw new NotImplementedException(); }
        public virtual void LoadCachedObjects() { throw new NotImplementedException(); }
        public virtual void OnCreateDataset(IDataset pDataset) { throw new NotImplementedException(); }
        public virtual void OnDeleteDataset(IDataset pDataset) { throw new NotImplementedException(); }
        public virtual void OnRenameDataset(IDataset pDataset, string oldName, string newName) { throw new NotImplementedException(); }
        public virtual void Refresh() { throw new NotImplementedException(); }
        public virtual void ReleaseCachedObjects() { throw new NotImplementedException(); }
        public virtual void Rename(string newShortName) { throw new NotImplementedException(); }
        public virtual void RetrieveDEBaseProperties(IDataElement dataElement) { throw new NotImplementedException(); }
        public virtual void RetrieveDEFullProperties(IDataElement dataElement) { throw new NotImplementedException(); }
        public virtual void SetProperty(String name, Object value) { throw new NotImplementedException(); }
        public virtual void Synchronize(esriMetadataSyncAction action, int interval) { throw new NotImplementedException(); }
        /// <summary>
        /// Read through IGxObject, these names and GetProperty throw even after the public
        /// BaseName, Category, FullName and Name of the same names have been set. The ArcObjects
        /// class gives the database's names here.
        /// </summary>
        string IGxObject.BaseName { get { throw new NotImplementedException(); } }
        string IGxObject.Category { get { throw new NotImplementedException(); } }
        string IGxObject.FullName { get { throw new NotImplementedException(); } }
        string IGxObject.Name { get { throw new NotImplementedException(); } }
        object IGxObjectProperties.GetProperty(string Name) { throw new NotImplementedException(); }
    }
}

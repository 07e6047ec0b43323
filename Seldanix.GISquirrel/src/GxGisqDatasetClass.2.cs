/*
 * Adapts a catalog dataset item for feature classes reached through GISquirrel connections, and
 * forwards most catalog, edit, metadata and UI members unchanged to GxDatasetClass. The custom
 * code builds a DbFeatureClass from Dataset on first use and reuses it. From it, the custom code
 * composes a path of the form workspace path\catalog.schema.source. That path is used by
 * GetDataElement when the one-shot ContextMenuCall flag was set beforehand, and by FullName while
 * a particular dialog is the application's last active popup. The two RetrieveDE methods take the
 * path from a parent connection file instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    [Guid("E652B594-2D51-4ABC-A86B-FF1A7A47C0F6")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GISquirrelPlugin.GxGisqDatasetClass")]
    public partial class GxGisqDatasetClass : GxDatasetClass,
        IGxDataset,
        IGxObject,
        IGxObjectUI,
        IGxObjectContainer,
        IGxObjectProperties,
        IGxPasteTarget,
        IGxCachedObjects,
        IGxObjectEdit,
        IMetadata,
        IMetadataEdit,
        IGxThumbnail,
        IObjectClassSchemaEvents,
        IGxObjectInternalName,
        INativeTypeInfo,
        IGxDataElement, IGxDataElementHelper

    {
        #region Custom Code

        /// <summary>
        /// Cached lazily: stays null while Dataset is null, so later reads retry; once built, it is
        /// returned without checking Dataset again.
        /// </summary>
        [ComVisible(false)]
        public DbFeatureClass DbFeatureClass
        {
            get
            {
                if (m_DbFeatureClass != null || Dataset == null) return m_DbFeatureClass;
                m_DbFeatureClass = new DbFeatureClass(Dataset);
                return m_DbFeatureClass;
            }
        }

        public override void LoadCachedObjects()
        {
            base.LoadCachedObjects();
        }

        public override void ReleaseCachedObjects()
        {
            base.ReleaseCachedObjects();
        }

        /// <summary>
        /// Write-only, one-shot flag: GetDataElement reads it and clears it, so it has to be set
        /// again before each call that should get the custom element.
        /// </summary>
        public bool ContextMenuCall
        {
            set { m_ContextMenuCall = value; }
        }

        public override IDataElement GetDataElement(IDEBrowseOptions browseOptions)
        {
            if (m_ContextMenuCall)
            {
                // Cleared before any lookup, so even when DbFeatureClass or the workspace name is
                // null the flag is used up and the call falls through to base.
                m_ContextMenuCall = false;
                if (DbFeatureClass != null)
                {
                    // A GxGisqConnectionFileClass parent supplies the workspace name; any other
                    // parent makes the name come from the feature class's own connection file. A
                    // connection-file parent with a null SdeWorkspaceName is not retried through
                    // the connection file.
                    var workspaceName = Parent is GxGisqConnectionFileClass
                        ? ((GxGisqConnectionFileClass)Parent).SdeWorkspaceName
                        : DbFeatureClass.ConnectionFile.ToSdeConnectionFile();
                    if (workspaceName != null)
                    {
                        // With workspace path P, catalog "db", schema "dbo" and source "roads",
                        // CatalogPath becomes P\db.dbo.roads and Name becomes db.dbo.roads, while
                        // AliasName is the unqualified name.
                        IDataElement dataElement = new DEFeatureClassClass
                        {
                            AliasName = DbFeatureClass.UnqualifiedName,
                            CatalogPath = string.Format(@"{0}\{1}.{2}.{3}",
                                                        workspaceName.PathName,
                                                        DbFeatureClass.Catalog,
                                                        DbFeatureClass.DataSourceSchema,
                                                        DbFeatureClass.DataSource),
                            ChildrenExpanded = false,
                            FullPropsRetrieved = true,
                            MetadataRetrieved = false,
                            Name = string.Format(@"{0}.{1}.{2}",
                                                 DbFeatureClass.Catalog,
                                                 DbFeatureClass.DataSourceSchema,
                                                 DbFeatureClass.DataSource),
                            Type = @"DEFeatureClass",
                            CLSID = @"{52353152-891A-11D0-BEC6-00805F7C4268}",
                        };
                        // now get the fields
                        var gisquirrelDataset = new GISquirrelDataset(DbFeatureClass);
                        ((DEFeatureClassClass)dataElement).Fields = gisquirrelDataset.get_Fields(0);
                        // Returned without calling base, so the base class adds nothing to this
                        // element.
                        return dataElement;
                    }
                }
            }
            // Reached when the flag was not set, DbFeatureClass is null, or no workspace name was
            // found.
            return base.GetDataElement(browseOptions);
        }

        public override void RetrieveDEBaseProperties(IDataElement dataElement)
        {
            // When the parent is a connection file with a workspace name, only CatalogPath is set,
            // to the workspace path alone with no dataset part, and base is skipped entirely.
            var parentGx = Parent as GxGisqConnectionFileClass;

            var parentGis = parentGx;
            if (parentGx != null && parentGis.SdeWorkspaceName != null)
            {
                dataElement.CatalogPath = parentGis.SdeWorkspaceName.PathName;
                return;
            }
            base.RetrieveDEBaseProperties(dataElement);
        }

        public override void RetrieveDEFullProperties(IDataElement dataElement)
        {
            // Same rule as RetrieveDEBaseProperties: the connection file's workspace path replaces
            // every property base would have filled in.
            var parentGx = Parent as GxGisqConnectionFileClass;

            var parentGis = parentGx;
            if (parentGx != null && parentGis.SdeWorkspaceName != null)
            {
                dataElement.CatalogPath = parentGis.SdeWorkspaceName.PathName;
                return;
            }
            base.RetrieveDEFullProperties(dataElement);
        }

        #endregion

        #region IGxDataset Members

         /// <summary>
         /// Like most members from here down, this override adds nothing and returns or calls the
         /// GxDatasetClass implementation.
         /// </summary>
         public override IDataset Dataset
        {
            get { return base.Dataset; }
        }

        public override IDatasetName DatasetName
        {
            get { return base.DatasetName; }
            set { base.DatasetName = value; }
        }

       public override esriDatasetType Type
       {
            get { return base.Type; }
        }

        #endregion

        #region IGxObject Members

        public override void Attach(IGxObject parent, IGxCatalog pCatalog)
        {
            base.Attach(parent, pCatalog);
        }

        public override string BaseName
        {
            get { return base.BaseName; }
        }

        public override string Category
        {
            get { return base.Category; }
        }

        public override UID ClassID
        {
            get { return base.ClassID; }
        }

        public override void Detach() { base.Detach(); }

        public override string FullName
        {
            get
            {
                // Without a running application there is no window to test, so the base name is
                // used.
                if (GISquirrelExtension.Application != null)
                {
                    // Takes the most recently active popup owned by the application's main window,
                    // which is the main window itself if it has no popup.
                    var hWnd = GetLastActivePopup(new IntPtr(GISquirrelExtension.Application.hWnd));

                    // 256-character buffer; longer class names are cut off and then fail the
                    // comparisons below.
                    var hWndClass = new StringBuilder(256);
                    GetClassName(hWnd, hWndClass, hWndClass.Capacity);

                    // The first child of that popup, whose class name is tested together with the
                    // popup's.
                    var hwndHost = GetWindow(hWnd, GetWindow_Cmd.GW_CHILD);
                    var hWndHostClass = new StringBuilder(256);
                    GetClassName(hwndHost, hWndHostClass, hWndHostClass.Capacity);

                    // "#32770" is the standard Win32 dialog class; the custom path is returned
                    // only when such a dialog directly hosts a "Shell Embedding" child and a
                    // DbFeatureClass exists.
                    if (hWndClass.ToString().Equals(@"#32770") &&
                        hWndHostClass.ToString().Equals(@"Shell Embedding") &&
                        DbFeatureClass != null)
                    {
                        var parentGx = Parent as GxGisqConnectionFileClass;
                        var parentGis = parentGx;
                        // Same workspace choice as GetDataElement, so a connection-file parent
                        // without a workspace name leads to base.FullName.
                        var workspaceName = parentGis != null ? parentGis.SdeWorkspaceName : DbFeatureClass.ConnectionFile.ToSdeConnectionFile();
                        if (workspaceName != null)
                        {
                            // Same format as the CatalogPath built in GetDataElement, e.g.
                            // P\db.dbo.roads.
                            return string.Format(@"{0}\{1}.{2}.{3}",
                                                 workspaceName.PathName,
                                                 DbFeatureClass.Catalog,
                                                 DbFeatureClass.DataSourceSchema,
                                                 DbFeatureClass.DataSource);
                        }
                    }
                }
                return base.FullName;
            }
        }

        /// <summary>
        /// Exposes the dataset name object itself as the IName, cast directly.
        /// </summary>
        public override IName InternalObjectName
        {
            get { return (IName)DatasetName; }
        }

        public override bool IsValid
        {
            get { return base.IsValid; }
        }

       public override string Name
       {
            get { return base.Name; }
        }

        public override IGxObject Parent
        {
            get { return base.Parent; }
        }

        public override void Refresh() { base.Refresh(); }

        #endregion

        #region IGxObjectContainer Members

        public override IGxObject AddChild(IGxObject child) { return base.AddChild(child); }

        public override bool AreChildrenViewable
        {
            get { return base.AreChildrenViewable; }
        }

        public override IEnumGxObject Children
        {
            get { return base.Children; }
        }

        public override void DeleteChild(IGxObject child) { base.DeleteChild(child); }

       public override bool HasChildren
       {
            get { return base.HasChildren; }
        }

        #endregion

        #region IGxObjectEdit Members

        public override bool CanCopy()
        {
            return base.CanCopy();
        }

        public override bool CanDelete()
        {
            return base.CanDelete();
        }

        public override bool CanRename()
        {
            return base.CanRename();
        }

        public override void Delete()
        {
            base.Delete();
        }

        public override void EditProperties(int hParent)
        {
            base.EditProperties(hParent);
        }

        public override void Rename(string newShortName)
        {
            base.Rename(newShortName);
        }

        /// <summary>
        /// The getter goes through the InternalObjectName override above (DatasetName as IName),
        /// while the setter writes to the base class property.
        /// </summary>
        public override IName IGxObjectInternalName_InternalObjectName
        {
            get { return InternalObjectName; }
            set { base.InternalObjectName = value; }
        }

        #endregion

        #region IGxObjectProperties Members

        public override void GetPropByIndex(int index, ref string name, ref object value)
        {
            base.GetPropByIndex(index, ref name, ref value);
        }

        public override object GetProperty(string name)
        {
            return base.GetProperty(name);
        }

        public override int PropertyCount
        {
            get { return base.PropertyCount; }
        }

        public override void SetProperty(string name, object value)
        {
            base.SetProperty(name, value);
        }

        #endregion

        #region IGxObjectUI Members

        public override UID ContextMenu
        {
            get
            {
                // A new UID is created on each read, naming the plugin's feature class context
                // menu by its ProgID instead of the base menu.
                var uid = new UIDClass { Value = "GISquirrelPlugin.FeatureClassContextMenu" };
                return uid;
            }
        }

        /// <summary>
        /// Only ContextMenu is replaced in this UI group; the new-menu and every image index come
        /// from base.
        /// </summary>
        public override UID NewMenu
        {
            get { return base.NewMenu; }
        }

        public override int LargeImage
        {
            get { return base.LargeImage; }
        }

        public override int LargeSelectedImage
        {
            get { return base.LargeSelectedImage; }
        }

        public override int SmallImage
        {
            get { return base.SmallImage; }
        }

        public override int SmallSelectedImage
        {
            get { return base.SmallSelectedImage; }
        }

        #endregion

        #region IGxPasteTarget Members

        /// <summary>
        /// Paste checks and pasting run entirely in the base class.
        /// </summary>
        public override bool CanPaste(IEnumName names, ref bool moveOperation)
        {
            return base.CanPaste(names, ref moveOperation);
        }

        public override bool Paste(IEnumName names, ref bool moveOperation)
        {
            return base.Paste(names, ref moveOperation);
        }

        #endregion

        #region IGxThumbnail Members

        public override stdole.IPicture Thumbnail
        {
            get { return base.Thumbnail; }
            set { base.Thumbnail = value; }
        }

        #endregion

        #region IMetadata Members

        /// <summary>
        /// Metadata reads, writes and synchronization all pass through to base.
        /// </summary>
        public override IPropertySet Metadata
        {
            get { return base.Metadata; }
            set { base.Metadata = value; }
        }

        public override void Synchronize(esriMetadataSyncAction action, int interval)
        {
            base.Synchronize(action, interval);
        }

        public override bool CanEditMetadata
        {
            get { return base.CanEditMetadata; }
        }

        #endregion

        #region INativeTypeInfo Members

        public override INativeType NativeType
        {
            get { return base.NativeType; }
        }

        #endregion

        #region IObjectClassSchemaEvents Members

        /// <summary>
        /// Schema change notifications are handed to base without extra handling.
        /// </summary>
        public override void OnAddField(string fieldName) { base.OnAddField(fieldName); }

        public override void OnBehaviorChanged() { base.OnBehaviorChanged(); }

        public override void OnDeleteField(string fieldName) { base.OnDeleteField(fieldName); }

        #endregion
    }
}

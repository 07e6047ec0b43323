/*
 * Makes an ArcCatalog dataset item for the GISquirrel plugin that behaves like a normal
 * GxDatasetClass but reports a database-style path in two cases. GetDataElement builds a
 * DEFeatureClass from the lazily created DbFeatureClass, but only once after ContextMenuCall is
 * set to true. FullName returns the same kind of path when the application's last active popup
 * window and its first child window have two particular window class names. The workspace path
 * comes from the parent connection file item when there is one, and otherwise from the feature
 * class's own connection file. The two RetrieveDE methods, InternalObjectName and ContextMenu also
 * differ from the base class; all other members pass straight through to GxDatasetClass.
 */
using System;
using System.Text;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.Geodatabase;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using stdole;

namespace Seldanix.GISquirrel
{
    [ProgId("GISquirrelPlugin.GxGisqDatasetClass")]
    [Guid("E652B594-2D51-4ABC-A86B-FF1A7A47C0F6")]
    [ClassInterface(ClassInterfaceType.None)]
    public class GxGisqDatasetClass : GxDatasetClass, IGxDataset, IGxObject, IGxObjectUI, IGxObjectContainer, IGxObjectProperties, IGxPasteTarget, IGxCachedObjects, IGxObjectEdit, IMetadata, IMetadataEdit, IGxThumbnail, IObjectClassSchemaEvents, IGxObjectInternalName, INativeTypeInfo, IGxDataElement, IGxDataElementHelper
    {
        /// <summary>
        /// Cache behind the DbFeatureClass property: it stays null until the property is read while
        /// Dataset is non-null, and it is never reset after that.
        /// </summary>
        DbFeatureClass m_DbFeatureClass = null;

        /// <summary>
        /// Win32 calls used only by FullName to inspect the window that currently owns the
        /// interaction.
        /// </summary>
        [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GetLastActivePopup(IntPtr hwndOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindow(IntPtr hWnd, GetWindow_Cmd uCmd);

        /// <summary>
        /// Values passed as uCmd to GetWindow; only GW_CHILD is used in this class.
        /// </summary>
        private enum GetWindow_Cmd : uint
        {
            GW_HWNDFIRST = 0,
            GW_HWNDLAST = 1,
            GW_HWNDNEXT = 2,
            GW_HWNDPREV = 3,
            GW_OWNER = 4,
            GW_CHILD = 5,
            GW_ENABLEDPOPUP = 6
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        public GxGisqDatasetClass()
        {
        }

        /// <summary>
        /// Lazy: the wrapper is built once from Dataset on the first read that finds a dataset.
        /// While Dataset is null this returns null and tries again on the next read, so callers
        /// must check for null.
        /// </summary>
        [ComVisible(false)]
        public DbFeatureClass DbFeatureClass
        {
            get
            {
                if (m_DbFeatureClass == null && Dataset != null)
                {
                    m_DbFeatureClass = new DbFeatureClass(Dataset);
                }
                return m_DbFeatureClass;
            }
        }

        #region IGxDataset Members

        /// <summary>
        /// The overrides that only call the base member are restated so the class can expose them
        /// through its own interface list; they add no behaviour.
        /// </summary>
        public override void LoadCachedObjects()
        {
            base.LoadCachedObjects();
        }

        public override void ReleaseCachedObjects()
        {
            base.ReleaseCachedObjects();
        }

        #endregion

        /// <summary>
        /// One-shot flag, written only through the setter. The next GetDataElement call clears it
        /// whatever the outcome, so it must be set again before each call that should get the
        /// custom element.
        /// </summary>
        private bool m_ContextMenuCall = false;
        public bool ContextMenuCall
        {
            set
            {
                m_ContextMenuCall = value;
            }
        }

        /// <summary>
        /// When the flag is set and a DbFeatureClass and a workspace name can be found, this
        /// returns a hand-built DEFeatureClass. In any other case it falls back to the base
        /// element, including when the flag was set but the lookup failed.
        /// </summary>
        public override IDataElement GetDataElement(IDEBrowseOptions browseOptions)
        {
            if (m_ContextMenuCall)
            {
                m_ContextMenuCall = false;

                if (DbFeatureClass != null)
                {
                    IWorkspaceName workspaceName = null;

                    GxGisqConnectionFileClass parentConnection = Parent as GxGisqConnectionFileClass;
                    if (parentConnection != null)
                    {
                        // A GISquirrel connection-file parent supplies its SDE workspace name;
                        // otherwise one is derived from the feature class's own connection file.
                        // Either route can yield null, which skips the custom element.
                        workspaceName = parentConnection.SdeWorkspaceName;
                    }
                    else
                    {
                        workspaceName = DbFeatureClass.ConnectionFile.ToSdeConnectionFile(true, null);
                    }

                    if (workspaceName != null)
                    {
                        DEFeatureClass deFeatureClass = new DEFeatureClassClass();
                        deFeatureClass.AliasName = DbFeatureClass.UnqualifiedName;
                        // Example: workspace path C:\w.sde, catalog db, schema s and data source
                        // roads give C:\w.sde\db.s.roads. FullName builds the same string, so both
                        // report one path.
                        deFeatureClass.CatalogPath = String.Format("{0}\\{1}.{2}.{3}", workspaceName.PathName, DbFeatureClass.Catalog, DbFeatureClass.DataSourceSchema, DbFeatureClass.DataSource);
                        deFeatureClass.ChildrenExpanded = false;
                        // Marked as fully retrieved, with children not expanded and no metadata
                        // fetched.
                        deFeatureClass.FullPropsRetrieved = true;
                        deFeatureClass.MetadataRetrieved = false;
                        deFeatureClass.Name = String.Format("{0}.{1}.{2}", DbFeatureClass.Catalog, DbFeatureClass.DataSourceSchema, DbFeatureClass.DataSource);
                        deFeatureClass.Type = "DEFeatureClass";
                        deFeatureClass.CLSID = "{52353152-891A-11D0-BEC6-00805F7C4268}";

                        // Field definitions come from a GISquirrelDataset that wraps the same
                        // DbFeatureClass, requested with argument 0.
                        GISquirrelDataset gisqDataset = new GISquirrelDataset(DbFeatureClass);
                        deFeatureClass.Fields = gisqDataset.get_Fields(0);

                        return deFeatureClass;
                    }
                }
            }

            return base.GetDataElement(browseOptions);
        }

        /// <summary>
        /// With a GISquirrel connection parent that has a workspace name, only CatalogPath is set,
        /// to the workspace path rather than the dataset's own path, and the base retrieval is
        /// skipped entirely.
        /// </summary>
        public override void RetrieveDEBaseProperties(IDataElement dataElement)
        {
            GxGisqConnectionFileClass parentConnection = Parent as GxGisqConnectionFileClass;
            if (parentConnection != null && parentConnection.SdeWorkspaceName != null)
            {
                dataElement.CatalogPath = parentConnection.SdeWorkspaceName.PathName;
            }
            else
            {
                base.RetrieveDEBaseProperties(dataElement);
            }
        }

        /// <summary>
        /// Same rule as RetrieveDEBaseProperties: the workspace path replaces the base
        /// full-property retrieval.
        /// </summary>
        public override void RetrieveDEFullProperties(IDataElement dataElement)
        {
            GxGisqConnectionFileClass parentConnection = Parent as GxGisqConnectionFileClass;
            if (parentConnection != null && parentConnection.SdeWorkspaceName != null)
            {
                dataElement.CatalogPath = parentConnection.SdeWorkspaceName.PathName;
            }
            else
            {
                base.RetrieveDEFullProperties(dataElement);
            }
        }

        public override IDataset Dataset
        {
            get
            {
                return base.Dataset;
            }
        }

        public override IDatasetName DatasetName
        {
            get
            {
                return base.DatasetName;
            }
            set
            {
                base.DatasetName = value;
            }
        }

        public override esriDatasetType Type
        {
            get
            {
                return base.Type;
            }
        }

        #region IGxObject Members

        public override void Attach(IGxObject parent, IGxCatalog pCatalog)
        {
            base.Attach(parent, pCatalog);
        }

        public override string BaseName
        {
            get
            {
                return base.BaseName;
            }
        }

        public override string Category
        {
            get 
            {
                return base.Category;
            }
        }

        public override UID ClassID
        {
            get
            {
                return base.ClassID;
            }
        }

        public override void Detach()
        {
            base.Detach();
        }

        /// <summary>
        /// The result depends on which window is active. When there is no popup, GetLastActivePopup
        /// returns the owner window itself, so its class name is compared instead.
        /// </summary>
        public override string FullName
        {
            get
            {
                if (GISquirrelExtension.Application != null)
                {
                    IntPtr popUp = GetLastActivePopup(new IntPtr(GISquirrelExtension.Application.hWnd));
                    StringBuilder winClassName = new StringBuilder(256);
                    // The class name is read into a 256-character buffer; if the call fails the
                    // buffer stays empty, the comparison below fails, and the base name is used.
                    GetClassName(popUp, winClassName, winClassName.Capacity);

                    // GW_CHILD gives the first child window of the popup, whose class name is the
                    // second thing compared.
                    IntPtr popUpChild = GetWindow(popUp, GetWindow_Cmd.GW_CHILD);
                    StringBuilder popUpChildClassName = new StringBuilder(256);
                    GetClassName(popUpChild, popUpChildClassName, popUpChildClassName.Capacity);

                    // Both class names must match exactly, since Equals is case-sensitive, and a
                    // DbFeatureClass must exist. Otherwise, or when no workspace name is found,
                    // the base FullName is returned.
                    if (winClassName.ToString().Equals("#32770") && popUpChildClassName.ToString().Equals("Shell Embedding") && DbFeatureClass != null)
                    {
                        IWorkspaceName workspaceName = null;
                        
                        GxGisqConnectionFileClass parentConnection = Parent as GxGisqConnectionFileClass;
                        if (parentConnection != null)
                        {
                            workspaceName = parentConnection.SdeWorkspaceName;
                        }
                        else
                        {
                            workspaceName = DbFeatureClass.ConnectionFile.ToSdeConnectionFile(true, null);
                        }

                        if (workspaceName != null)
                        {
                            return String.Format("{0}\\{1}.{2}.{3}", workspaceName.PathName, DbFeatureClass.Catalog, DbFeatureClass.DataSourceSchema, DbFeatureClass.DataSource);
                        }
                    }
                }
                return base.FullName;
            }
        }

        /// <summary>
        /// Reports the dataset name as the internal name; a null DatasetName comes out as null.
        /// </summary>
        public override IName InternalObjectName
        {
            get
            {
                return (IName)DatasetName;
            }
        }

        public override bool IsValid
        {
            get
            {
                return base.IsValid;
            }
        }

        public override string Name
        {
            get
            {
                return base.Name;
            }
        }

        public override IGxObject Parent
        {
            get
            {
                return base.Parent;
            }
        }

        public override void Refresh()
        {
            base.Refresh();
        }

        #endregion

        #region IGxObjectContainer Members

        public override IGxObject AddChild(IGxObject child)
        {
            return base.AddChild(child);
        }

        public override bool AreChildrenViewable
        {
            get
            {
                return base.AreChildrenViewable;
            }
        }

        public override IEnumGxObject Children
        {
            get
            {
                return base.Children;
            }
        }

        public override void DeleteChild(IGxObject child)
        {
            base.DeleteChild(child);
        }

        public override bool HasChildren
        {
            get
            {
                return base.HasChildren;
            }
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

        #endregion

        #region IGxObjectInternalName Members

        /// <summary>
        /// The getter goes through the override above, so it returns DatasetName, while the setter
        /// writes to the base implementation.
        /// </summary>
        public override IName IGxObjectInternalName_InternalObjectName
        {
            get
            {
                return InternalObjectName;
            }
            set
            {
                base.InternalObjectName = value;
            }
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
            get
            {
                return base.PropertyCount;
            }
        }

        public override void SetProperty(string name, object value)
        {
            base.SetProperty(name, value);
        }
        #endregion

        #region IGxObjectUI Members

        /// <summary>
        /// A new UID is created on each read and points to the plugin's own feature class context
        /// menu instead of the base menu.
        /// </summary>
        public override UID ContextMenu
        {
            get
            {
                UID typeUID = new UIDClass();
                typeUID.Value = "GISquirrelPlugin.FeatureClassContextMenu";
                return typeUID;
            }
        }

        public override UID NewMenu
        {
            get
            {
                return base.NewMenu;
            }
        }

        public override int LargeImage
        {
            get
            {
                return base.LargeImage;
            }
        }

        public override int LargeSelectedImage
        {
            get
            {
                return base.LargeSelectedImage;
            }
        }

        public override int SmallImage
        {
            get
            {
                return base.SmallImage;
            }
        }

        public override int SmallSelectedImage
        {
            get
            {
                return base.SmallSelectedImage;
            }
        }

        #endregion

        #region IGxPasteTarget Members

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
            get
            {
                return base.Thumbnail;
            }
            set
            {
                base.Thumbnail = value;
            }
        }
        #endregion

        #region IMetadata Members

        public override IPropertySet Metadata
        {
            get
            {
                return base.Metadata;
            }
            set
            {
                base.Metadata = value;
            }
        }

        public override void Synchronize(esriMetadataSyncAction action, int interval)
        {
            base.Synchronize(action, interval);
        }

        #endregion

        #region IMetadataEdit Members

        public override bool CanEditMetadata
        {
            get
            {
                return base.CanEditMetadata;
            }
        }

        #endregion

        #region INativeTypeInfo Members

        public override INativeType NativeType
        {
            get
            {
                return base.NativeType;
            }
        }

        #endregion

        #region IObjectClassSchemaEvents Members

        public override void OnAddField(string fieldName)
        {
            base.OnAddField(fieldName);
        }

        public override void OnBehaviorChanged()
        {
            base.OnBehaviorChanged();
        }

        public override void OnDeleteField(string fieldName)
        {
            base.OnDeleteField(fieldName);
        }

        #endregion
    }
}

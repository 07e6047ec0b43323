using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.esriSystem;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using System.Windows;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using ESRI.ArcGIS.Geometry;
using System.Data.Common;
using Seldanix.GISquirrel.Properties;
using ESRI.ArcGIS.CatalogUI;

namespace Seldanix.GISquirrel
{
    [ClassInterface(ClassInterfaceType.None), Guid("F499B9E2-1E38-42C6-B12D-A362074040C1"), ProgId("GISquirrelPlugin.GxGisqConnectionFileClass")]
    public class GxGisqConnectionFileClass : GxDatabaseClass, IGxDatabase, IGxDatabase2, IGxObject, IGxObjectUI, IGxObjectContainer, IGxObjectProperties, IGxObjectWizard, IGxPasteTarget, IGxCachedObjects, IGxObjectEdit, IMetadata, IMetadataEdit, IGxObjectInternalName, INativeTypeInfo, IWorkspaceEvents, IGxRemoteConnection, IGxDataElement, IGxDataElementHelper
    {
        #region Internal variables
        /// <summary>
        /// Slot 0 holds the full path, slot 1 the file name with extension and slot 2 the file name
        /// without extension. SetConnectionFileName fills all three together.
        /// </summary>
        private String[] m_Names = new String[3];
        private IGxObject m_Parent;
        private IGxCatalog m_Catalog;
        private String m_Category;
        private int m_SmallImage;
        private int m_SmallImageSelected;
        private int m_LargeImage;
        private int m_LargeImageSelected;
        private ConnectionFile m_ConnFile = null;
        private IWorkspaceFactory m_WorkspaceFactory = null;
        private IWorkspace m_Workspace = null;
        private IWorkspaceName m_WorkspaceName;
        private DbBaseClass m_Db = null;
        /// <summary>
        /// This flag only means something while m_Db is set. IsConnected checks both, so clearing
        /// m_Db on a failed SetNames also reports the item as disconnected.
        /// </summary>
        private bool m_IsConnected;
        private IGxObjectArray m_Children = null;
        private UID m_CtxMenu = null;
        private bool m_IsValid = false;
        private IXmlPropertySet2 m_XmlPropSet = null;
        private bool m_CallerIsNotAfxWindow;
        /// <summary>
        /// Holds the message from the last failed SetNames. Connect reports it as the connection
        /// error when the item is not valid.
        /// </summary>
        private String m_ExCreateDb;
        // Store connection error message
        private String m_ConnectionErrorMessage = null;
        // To store an SDE connection file created from this object
        private IWorkspaceName m_SdeWsName = null;
        #endregion Internal variables

        public GxGisqConnectionFileClass()
        {
            SetBitmaps();
        }

        public GxGisqConnectionFileClass(String name)
        {
            SetBitmaps();
            SetNames(name);
        }

        /// <summary>
        /// Disconnect this database
        /// </summary>
        public override void Disconnect()
        {
            // Reset connection status
            m_ConnectionErrorMessage = null;

            // Without a database object there is no connection to close and no cached children or
            // SDE file to clean up, so the whole step is skipped.
            if (m_Db != null)
            {
                m_Db.CloseConnection();
                m_IsConnected = false;
                // Children are released before the SDE file is deleted, so child items stop using
                // the connection first.
                ReleaseCachedObjects();
                // Destroy the SDE connection file created for connections
                DestroySdeWorkspace();
            }
        }

        /// <summary>
        /// Is this database connected (it means Gisq is connected)
        /// </summary>
        public override bool IsConnected
        {
            get { return m_Db != null && m_IsConnected; }
        }

        /// <summary>
        /// Is this database a remote database
        /// </summary>
        public override bool IsRemoteDatabase
        {
            get { return true; }
        }

        /// <summary>
        /// Workspace of this database
        /// </summary>
        public override IWorkspace Workspace
        {
            get { return m_Workspace; }
        }

        /// <summary>
        /// Workspace name of this database
        /// </summary>
        public override IWorkspaceName WorkspaceName
        {
            get
            {
                return m_WorkspaceName;
            }
            set
            {
                // A null value is ignored, so callers cannot clear the workspace name through this
                // setter.
                if (value != null)
                    m_WorkspaceName = value;
            }
        }

        /// <summary>
        /// SdeWorkspaceName of this database
        /// Returns SDE connection file used only to browse and export to a SDE workspace
        /// </summary>
        public IWorkspaceName SdeWorkspaceName
        {
            get
            {
                // The SDE file is rebuilt whenever it is missing on disk, for example after
                // Disconnect deleted it. Without a connection file this returns whatever name is
                // cached, possibly null.
                if (m_ConnFile != null)
                {
                    // If SDE file not existing or not available
                    if (m_SdeWsName == null || !File.Exists(m_SdeWsName.PathName))
                        // Create a new SDE file
                        m_SdeWsName = m_ConnFile.ToSdeConnectionFile( true, null );
                }

                return m_SdeWsName;
            }
        }

        /// <summary>
        /// If connection fails
        /// </summary>
        internal String ConnectionErrorMessage
        {
            get
            {
                return m_ConnectionErrorMessage;
            }
        }
        #region Base db functions
        /// <summary>
        /// Connect to this database
        /// </summary>
        public override void Connect()
        {
            // Reset connection status
            m_ConnectionErrorMessage = null;

            // IsValid also checks that the connection file still exists on disk, so a deleted file
            // blocks Connect even after a successful SetNames.
            if (IsValid && m_Db != null)
            {
                ArcObjectsUtilitiesClass.ShowWaitCursor();
                try
                {
                    // The connected flag is set only after OpenConnection returns, so a failed
                    // open leaves the item disconnected.
                    m_Db.OpenConnection();
                    m_IsConnected = true;
                    // Children are loaded before the SDE file is created. If creating that file
                    // throws, the item stays connected with children loaded, but is marked invalid
                    // by the general catch.
                    LoadCachedObjects();
                    // Create an SDE connection file and store it
                    m_SdeWsName = m_ConnFile.ToSdeConnectionFile(true, null);
                }
                catch (DbException ex)
                {
                    // A database error only records the message and keeps the item valid, so a
                    // later Connect can retry. Any other exception also marks the item invalid.
                    m_ConnectionErrorMessage = ex.Message;
                }
                catch (Exception ex)
                {
                    m_ConnectionErrorMessage = ex.Message;
                    m_IsValid = false;
                }
                finally
                {
                    ArcObjectsUtilitiesClass.ShowDefaultCursor();
                }
            }
            else if (!String.IsNullOrEmpty(m_ExCreateDb))
                m_ConnectionErrorMessage = m_ExCreateDb;
        }
        #endregion Base db functions

        #region IGxDatabase methods

        /// <summary>
        /// Disconnect this database
        /// </summary>
        public override void IGxDatabase2_Disconnect()
        {
            Disconnect();
        }

        /// <summary>
        /// Is this database a remote database
        /// </summary>
        public override bool IGxDatabase2_IsRemoteDatabase
        {
            get { return IsRemoteDatabase; }
        }

        /// <summary>
        /// Is this database connected
        /// In this case says if Gisq is connected
        /// </summary>
        public override bool IGxDatabase2_IsConnected
        {
            get { return IsConnected; }
        }

        /// <summary>
        /// Workspace of this database
        /// </summary>
        public override IWorkspace IGxDatabase2_Workspace
        {
            get { return Workspace; }
        }

        /// <summary>
        /// Workspace name of this database
        /// </summary>
        public override IWorkspaceName IGxDatabase2_WorkspaceName
        {
            get { return WorkspaceName; }
            set { this.WorkspaceName = value; }
        }

        /// <summary>
        /// Is this an enterprise DB
        /// </summary>
        public override bool IsEnterpriseGeodatabase
        {
            get { return true; }
        }

        #endregion IGxDatabase methods

        #region IGxObject methods
        /// <summary>
        /// Sets the parent
        /// </summary>
        public override void Attach(IGxObject parent, IGxCatalog pCatalog)
        {
            m_Parent = parent;
            m_Catalog = pCatalog;

        }

        /// <summary>
        /// Returns the object's abbreviated name
        /// </summary>
        public override String BaseName
        {
            get { return m_Names[2]; }
        }

        ///<summary>
        /// Returns the object's category.
        ///</summary>
        public override String Category
        {
            get { return m_Category; }
        }

        /// <summary>
        /// Returns the object's ClassId
        /// </summary>
        public override UID ClassID
        {
            get
            {
                UID id = new UIDClass();
                // This is the class ID of a personal geodatabase workspace, so the catalog treats
                // this item like one.
                id.Value = "{BDBBB411-D0B2-11D1-AED9-080009EC734B}"; // this is for Personal Geodatabase workspace
                return id;
            }
        }

        /// <summary>
        /// Detach from the parent
        /// </summary>
        public override void Detach()
        {
            m_Parent = null;
            m_Catalog = null;
        }
        /// <summary>
        /// Returns the object's full name. 
        /// </summary>
        public override String FullName
        {
            get { return m_Names[0]; }
        }

        /// <summary>
        /// Returns the object's internal name. For file based GxObjects, this typically returns a FileName object.
        /// </summary>
        public override IName InternalObjectName
        {
            get
            {
                IFileName name = new FileNameClass();
                // The internal name is a file name that points at the connection file, not a
                // workspace name.
                name.Path = m_Names[0];
                return (IName)name;
            }
        }

        /// <summary>
        /// Returns true if still valid. For file-based or directory based GxObjects, after reconnecting the object will 
        /// valid if the corresponding file or directory still exists.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                // Both conditions must hold: SetNames succeeded, and the file is still on disk
                // when this is read.
                return m_IsValid && File.Exists(m_Names[0]);
            }
        }

        /// <summary>
        /// Returns the object's name.
        /// </summary>
        public override String Name
        {
            get
            {
                // This allows the workspace to be connected when thee root GxObject it's expanded,
                // since it doesn't support IGxObjectContainer
                if (!IsConnected && this.m_Catalog != null && this.Equals(m_Catalog.SelectedObject))
                {
                    // Check for the most recently used active pop-up window in this window's hierarchy
                    // Exit if it's an Afx window (ArcMap main, Find..., Metadata Import...)
                    var topWnd = GetLastActivePopup((IntPtr)GISquirrelExtension.Application.hWnd);
                    // A zero handle means no pop-up was found, and nothing is connected.
                    if (!topWnd.Equals(IntPtr.Zero))
                    {
                        // Buffer for window class name
                        StringBuilder lpClassName = new StringBuilder(256);

                        // The buffer holds up to 256 characters, which limits how much of the
                        // window class name is compared.
                        GetClassName(topWnd, lpClassName, lpClassName.Capacity);
                        // Check if Metadata Import or Find... windows are activated
                        if (!lpClassName.ToString().StartsWith("Afx:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            m_CallerIsNotAfxWindow = true;
                            Connect();
                            m_CallerIsNotAfxWindow = false;
                        }
                    }
                }
                return m_Names[1];
            }
        }
      
        /// <summary>
        /// Returns the object's parent
        /// </summary>
        public override IGxObject Parent
        {
            get { return m_Parent; }
        }

        ///<summary>
        /// Causes the object to update its internal information.
        ///</summary>
        public override void Refresh()
        {
            if (IsConnected)
                LoadCachedObjects();
        }

        #endregion IGxObject methods

        #region IGxObjectUI methods

        ///<summary>
        /// Returns the object's context menus
        ///</summary>
        public override UID ContextMenu
        {
            get
            {
                // The menu ID is built once and cached. Until the extension has an application,
                // this returns null and is rebuilt on the next call.
                if (m_CtxMenu == null && GISquirrelExtension.Application != null)
                {
                    UID ctxID = new UIDClass();
                    ctxID.Value = "GISquirrelPlugin.ConnectionFileContextMenu";
                    m_CtxMenu = ctxID;
                }

                return m_CtxMenu;
            }
        }

        ///<summary>
        /// Returns the object's new menu
        ///</summary>
        public override UID NewMenu
        {
            get
            {
                return null;
            }
        }

        ///<summary>
        /// Returns large icon image index
        ///</summary>
        public override int LargeImage
        {
            get
            {
                return m_LargeImage;
            }
        }

        ///<summary>
        /// Returns large selected icon image index
        ///</summary>
        public override int LargeSelectedImage
        {
            get
            {
                return m_LargeImageSelected;
            }
        }

        ///<summary>
        /// Returns small icon image index
        ///</summary>
        public override int SmallImage
        {
            get
            {
                return m_SmallImage;
            }
        }

        ///<summary>
        /// Returns small selected icon image index
        ///</summary>
        public override int SmallSelectedImage
        {
            get
            {
                return m_SmallImageSelected;
            }
        }

        #endregion IGxObjectUI methods

        #region IGxObjectContainer methods

        ///<summary>
        /// Adds a child to this object
        ///</summary>
        ///<param name="child">A reference to an ESRI.ArcGIS.Catalog.IGxObject interface (in,out)</param>
        public override IGxObject AddChild(IGxObject child)
        {
            return base.AddChild(child);
        }

        ///<summary>
        /// Indicates whether the children of this parent are viewable in the UI.
        ///</summary>
        public override bool AreChildrenViewable
        {
            get { return true; }
        }

        ///<summary>
        /// Returns this object's children, or (nothing) if this object has no children. (read-only)
        ///</summary>
        /// <value>The children.</value>
        public override IEnumGxObject Children
        {
            get
            {
                // Children are loaded lazily on first access. A failed load still leaves an empty
                // array, so the load is not retried on every call.
                if (m_Children == null)
                    LoadCachedObjects();

                return m_Children as IEnumGxObject;
            }
        }

        ///<summary>
        /// Removes the specified object reference from this container.
        ///</summary>
        ///<param name="child">A reference to an ESRI.ArcGIS.Catalog.IGxObject interface (in)</param>
        public override void DeleteChild(IGxObject child)
        {
            if (m_Db != null)
            {
                int iIndex = -1;
                // Children are matched with Equals, and only the first match is removed. An object
                // that is not a child is left alone.
                for (int i = 0; i < m_Children.Count; i++)
                {
                    if (m_Children.Item(i).Equals(child))
                    {
                        iIndex = i;
                        break;
                    }
                }

                if (iIndex != -1)
                {
                    // The child is detached before it is removed, so it no longer refers to this
                    // item as its parent.
                    child.Detach();
                    m_Children.Remove(iIndex);
                    m_Catalog.ObjectRefreshed(this);
                }
            }
        }

        /// <summary>
        /// Indicates whether the target object has children.
        /// </summary>
        /// <value></value>
        public override bool HasChildren
        {
            get
            {
                // Before the first load, or after a release, this reports false even when the
                // workspace has feature classes.
                return m_Children != null && m_Children.Count > 0;
            }
        }

        #endregion IGxObjectContainer methods

        #region IGxObjectProperties methods

        /// <summary>
        /// Gets the name and value of a property by index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public override void GetPropByIndex(int index, ref String name, ref Object value)
        {
            // Indexes 0 and 1 match PropertyCount. Any other index returns null for both name and
            // value.
            switch (index)
            {
                case 0: name = "ESRI_GxObject_Name"; value = this.Name; break;
                case 1: name = "ESRI_GxObject_Type"; value = this.Category; break;
                default: name = null; value = null; break;
            }
        }

        /// <summary>
        /// Gets the value of a property by name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public override Object GetProperty(String name)
        {
            switch (name)
            {
                // Reading the name through the Name property can trigger a connection, as
                // described in Name.
                case "ESRI_GxObject_Name": return this.Name;
                case "ESRI_GxObject_Type": return this.Category;
            }
            return null;
        }

        /// <summary>
        /// Indicates the number of properties this object has
        /// </summary>
        /// <value></value>
        public override int PropertyCount
        {
            get { return 2; }
        }

        /// <summary>
        /// Sets the value given the name of the property.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public override void SetProperty(String name, Object value)
        {
        }

        #endregion IGxObjectProperties methods

        #region IGxObjectWizard methods
        /// <summary>
        /// Invokes this object. If this is a file, opens the file. If this is a folder, shows the folder contents.
        /// </summary>
        /// <param name="hParentWnd">The parent window handle.</param>
        public override void Invoke(int hParentWnd)
        {
            if (!IsConnected)
                Connect();
        }

        #endregion IGxObjectWizard methods

        #region IGxPasteTarget methods
        public override bool CanPaste(IEnumName names, ref bool moveOperation)
        {
            if (!IsConnected)
                return false;

            IName name;
            // Every name is opened to check its type, so this can be slow for large selections. An
            // empty enumeration returns true.
            while ((name = names.Next()) != null)
            {
                // All names are not feature classes
                if (!(name.Open() is IFeatureClass))
                    return false;
            }

            return true;
        }

        public override bool Paste(IEnumName names, ref bool moveOperation)
        {
            bool returnValue = true;

            if (IsConnected)
            {
                BulkImportViewModel bulkImportViewModel = null;
                ImportViewModel importViewModel = null;
                try
                {
                    bulkImportViewModel = null;
                    IName name;

                    while ((name = names.Next()) != null)
                    {
                        try
                        {
                            // One bad item shows its error and the loop goes on to the next item.
                            // Such an item does not set the return value to false; only import
                            // errors or an outer failure do.
                            IFeatureClass featureClass = name.Open() as IFeatureClass;
                            FeatureLayer layer = new FeatureLayer();
                            layer.FeatureClass = featureClass;

                            BulkImportViewModel.ImportDataset importDataset = new BulkImportViewModel.ImportDataset(layer);

                            // The bulk view model is created once for all pasted items and is
                            // disposed in the finally block.
                            if (bulkImportViewModel == null)
                                bulkImportViewModel = new BulkImportViewModel(GISquirrelExtension.Application, m_ConnFile.File);

                            // The import view model is built from the first pasted feature class
                            // and reused for the rest. Each later import passes its own class and
                            // layer explicitly.
                            if (importViewModel == null)
                                importViewModel = new ImportViewModel(GISquirrelExtension.Application, importDataset.FeatureClass, importDataset.Layer, false);

                            // The error list is reset for each item, so the message shows only
                            // that item's errors.
                            importViewModel.ErrorList = new List<String>();
                            importViewModel.ImportLayer(GISquirrelExtension.Application,
                                                         importDataset.FeatureClass, importDataset.Layer, false,
                                                         ImportMethodEnum.AllFeatures, true, true);

                            if (importViewModel.ErrorList != null && importViewModel.ErrorList.Any())
                            {
                                ShowMessageWindow.RaiseMessageWindow(String.Join("\n", importViewModel.ErrorList.ToArray()),
                                    Resources.ApplicationName, GISquirrelExtension.Application);
                                returnValue = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                catch
                {
                    returnValue = false;
                }
                finally
                {
                    if (bulkImportViewModel != null)
                    {
                        bulkImportViewModel.Dispose();
                        bulkImportViewModel = null;
                    }

                    if (importViewModel != null)
                    {
                        importViewModel.Dispose();
                        importViewModel = null;
                    }
                }
            }
            else
                returnValue = false;

            return returnValue;
        }

        #endregion IGxPasteTarget methods

        #region IGxCachedObjects methods
        /// <summary>
        /// Loads the tables and feature classes contained in the database as a cached list
        /// </summary>
        public override void LoadCachedObjects()
        {
            // Releasing first detaches the old children, so loading again never leaves two sets of
            // children attached.
            ReleaseCachedObjects();

            // The empty array is created before the workspace check, so Children sees a non-null
            // array even when there is no workspace or listing fails.
            m_Children = new GxObjectArrayClass();
            if (m_Workspace != null)
            {
                ArcObjectsUtilitiesClass.ShowWaitCursor();
                try
                {
                    IDatasetName dsName;
                    IEnumDatasetName enumFC = null;
                    try
                    {
                        enumFC = m_Workspace.get_DatasetNames(esriDatasetType.esriDTFeatureClass);
                    }
                    catch
                    {
                        // If listing fails, the array stays empty and the catalog is not told
                        // about a refresh.
                        return;
                    }
                    while ((dsName = enumFC.Next()) != null)
                    {
                        GxGisqDatasetClass dataset = new GxGisqDatasetClass();
                        dataset.DatasetName = dsName;

                        // Get the GxObject
                        IGxObject gxObject = dataset;
                        gxObject.Attach(this, m_Catalog);

                        // Add the child
                        m_Children.Insert(-1, gxObject);
                    }

                    // The catalog is notified only after all children are inserted, so it sees the
                    // complete list in one refresh.
                    m_Catalog.ObjectRefreshed(this);

                    IGxApplication application = GISquirrelExtension.Application as IGxApplication;
                    if (application != null)
                    {
                        var selObj = application.SelectedObject as IGxDataset;
                        // Selection and expansion change only when no dataset is selected, so a
                        // user's dataset selection is kept.
                        if (selObj == null)
                        {
                            if (m_CallerIsNotAfxWindow)
                            {
                                m_Catalog.Selection.SetLocation(this, null);
                                application.TreeView.ExpandSelection(application.Selection);
                            }

                            else if (application.View is IGxContentsView)
                            {
                                application.ExpandSelection();

                            }

                            else
                                if (application.View is IGxTreeView)
                                {
                                    m_Catalog.Selection.SetLocation(this, null);
                                    application.TreeView.ExpandSelection(application.Selection);
                                }
                        }

                        
                    }
                }
                finally
                {
                    ArcObjectsUtilitiesClass.ShowDefaultCursor();
                }
            }
        }

        ///<summary>
        /// Releases cached references (if any) in anticipation of releasing database resources.
        ///</summary>
        public override void ReleaseCachedObjects()
        {
            if (m_Children != null)
            {
                ArcObjectsUtilitiesClass.ShowWaitCursor();
                try
                {
                    IGxObject obj;
                    for (int i = 0; i < m_Children.Count; i++)
                    {
                        obj = m_Children.Item(i);
                        obj.Detach();
                        // Relase also its children
                        if (obj is IGxCachedObjects)
                            (obj as IGxCachedObjects).ReleaseCachedObjects();
                    }

                    // The array is set to null after it is emptied, so the next read of Children
                    // reloads it from the workspace.
                    m_Children.Empty();
                    m_Children = null;
                    m_Catalog.ObjectRefreshed(this);
                }
                finally
                {
                    ArcObjectsUtilitiesClass.ShowDefaultCursor();
                }
            }
        }

        #endregion IGxCachedObjects methods

        #region IGxObjectEdit methods

        ///<summary>Indicates if the object can be copied.
        /// In this case returns true always
        ///</summary>
        public override bool CanCopy()
        {
            return true;
        }

        ///<summary>Indicates if the object is deletable.
        /// In this case returns true if the connection file exists
        /// and is not read only
        ///</summary>
        public override bool CanDelete()
        {
            // The item can be deleted only when the file exists and its read-only attribute is
            // clear.
            return File.Exists(m_Names[0]) && !((File.GetAttributes(m_Names[0]) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly);
        }

        ///<summary>Indicates if the object can be renamed. 
        /// In this case return true always
        ///</summary>
        public override bool CanRename()
        {
            return true;
        }

        ///<summary>Deletes the object.</summary>
        public override void Delete()
        {
            try
            {
                // The file is deleted before the item is removed from its parent. Any failure,
                // including a parent that is not a container, is silently ignored.
                File.Delete(m_Names[0]);
                ((IGxObjectContainer)m_Parent).DeleteChild(this);
            }
            catch
            {
            }
        }

        ///<summary>Edits the object's properties using a modal dialog box owned by the window specified by the hParent parameter.</summary>
        public override void EditProperties(int hParent)
        {
            if (m_ConnFile != null)
            {
                // Validity is cleared while the dialog is open and restored if the connection
                // comes back unchanged.
                bool previouslyValid = m_IsValid;
                // Test if connection is still valid
                m_IsValid = false;
                // The connection is closed before the dialog opens, so the edited file is not in
                // use.
                bool wasConnected = m_IsConnected;
                if (m_IsConnected)
                    Disconnect();

                // Open again the connection window
                ConnectionFile connFile = SelectDatabase.GetDatabaseConnection(GISquirrelExtension.Application, m_ConnFile.DatabaseType, null, IntPtr.Zero, new ConnectionFile(m_ConnFile.File, false));
                // A changed connection reloads everything through SetNames with force, which also
                // tells the catalog that the object changed. A cancelled or unchanged dialog
                // reconnects only if the item was connected before.
                if (connFile != null && !connFile.Equals(m_ConnFile))
                    SetNames(connFile.File, true);
                else
                {
                    m_IsValid = previouslyValid;
                    if (wasConnected && !IsConnected)
                        Connect();
                }
            }
        }

        ///<summary>Renames the object.</summary>
        ///<param name="newShortName">The new short name</param>
        public override void Rename(string newShortName)
        {
            String ext = Path.GetExtension(newShortName);
            // A name that already ends in the connection extension has that extension stripped
            // first. For example, "Roads" plus the extension becomes "Roads" and is saved in the
            // same folder with one extension appended.
            if (ext.Equals("." + Resources.FileExtension, StringComparison.CurrentCultureIgnoreCase))
                newShortName = newShortName.Substring(0, newShortName.Length - ext.Length);
            String newName = Path.Combine(Path.GetDirectoryName(m_Names[0]), newShortName + "." + Resources.FileExtension);
            // File.Move throws if the target already exists. The names, the connection file and
            // the workspace name are updated only after the move succeeds, and the workspace is
            // not reopened.
            File.Move(m_Names[0], newName);
            SetConnectionFileName(newName);
            if (m_ConnFile != null)
                m_ConnFile.File = newName;
            if (m_WorkspaceName != null)
            {
                m_WorkspaceName.PathName = newName;
                m_WorkspaceName.BrowseName = m_Names[2];
            }
            m_Parent.Refresh();
        }
        #endregion IGxObjectEdit methods

        #region IMetadata methods

        public override IPropertySet Metadata
        {
            get
            {
                // Metadata is read from the connection file once and then served from the cache.
                if (m_XmlPropSet == null)
                {
                    m_XmlPropSet = new XmlPropertySetClass();

                    // Get from connection file
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(m_ConnFile.File);

                    XmlNodeList nodes = xmlDoc.GetElementsByTagName(Seldanix.GISquirrel.Properties.Settings.Default.WorkspaceMetadataNodeName);
                    // Check for workspace metadata in connection file
                    if (nodes.Count > 0)
                        m_XmlPropSet.SetXml(nodes.Item(0).InnerText);
                    // Otherwise create just essential metadata elements
                    else
                    {
                        // A file without a metadata node gets a generic metadata set that exists
                        // only in memory until the setter saves it.
                        m_XmlPropSet.InitGeneric("metadata");
                    }
                }

                return m_XmlPropSet as IPropertySet;
            }
            set
            {
                // Values that are not IXmlPropertySet2 are ignored.
                IXmlPropertySet2 xmlPropSet = value as IXmlPropertySet2;
                if (xmlPropSet != null)
                {
                    m_XmlPropSet = xmlPropSet;

                    // Set metadata as XML text
                    String tempFileName = System.IO.Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetRandomFileName(), "xml"));
                    string xmlValue = null;
                    // SaveAsFile writes only to a path, so the XML goes through a temporary file
                    // to get it as a string.
                    m_XmlPropSet.SaveAsFile(null, null, false, ref tempFileName);
                    xmlValue = File.ReadAllText(tempFileName);
                    try
                    {
                        // If the temporary file cannot be deleted, the error is ignored and the
                        // file is left behind.
                        File.Delete(tempFileName);
                    }
                    catch
                    { }

                    // Set value in an XML document for connection file
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(m_ConnFile.File);

                    XmlNodeList nodes = xmlDoc.GetElementsByTagName(Seldanix.GISquirrel.Properties.Settings.Default.WorkspaceMetadataNodeName);
                    // Check if node exists
                    if(nodes.Count > 0)
                        nodes.Item(0).InnerText = xmlValue;
                    else
                    {
                        // A missing node is added as the last child of the root element.
                        XmlElement node = xmlDoc.CreateElement(Seldanix.GISquirrel.Properties.Settings.Default.WorkspaceMetadataNodeName);
                        node.InnerText = xmlValue;
                        xmlDoc.DocumentElement.AppendChild(node);
                    }

                    // Save connection file
                    xmlDoc.Save(m_ConnFile.File);
                }
            }
        }

        public override void Synchronize(esriMetadataSyncAction action, int interval)
        {
        }

        public override bool CanEditMetadata
        {
            get
            {
                // Connection file metadata should be always editable
                return true;
            }
        }
        #endregion IMetadata methods

        #region IGxObjectInternalName methods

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
        #endregion IGxObjectInternalName methods

        public override INativeType NativeType
        {
            get
            {
                return new GisqConnectionFileNativeType();
            }
        }

        #region IWorkspaceEvents methods
        /// <summary>
        /// Called after a new dataset has been added to a workspace.
        /// </summary>
        /// <param name="pDataset"> An IDataset interface that references the newly-added dataset (in)</param> 
        public override void OnCreateDataset(ESRI.ArcGIS.Geodatabase.IDataset pDataset)
        {
        }
        /// <summary>
        /// Called after an existing dataset has been deleted from a workspace.
        /// </summary>
        /// <param name="pDataset">An IDataset interface that references the deleted dataset (in)</param>
        public override void OnDeleteDataset(ESRI.ArcGIS.Geodatabase.IDataset pDataset)
        {
        }
        /// <summary>
        /// Called after an existing dataset has been renamed in a workspace.
        /// </summary>
        /// <param name="pDataset">An IDataset interface that references the renamed dataset (in)</param>
        /// <param name="oldName">A string that contains the former name of the dataset (in)</param>
        /// <param name="newName">A string that contains the new name of the dataset (in)</param>
        public override void OnRenameDataset(ESRI.ArcGIS.Geodatabase.IDataset pDataset, string oldName, string newName)
        {
        }
        #endregion IWorkspaceEvents methods

        /// <summary>
        /// Returns an IDEGxObject for the GxObject, which provides the data information for the GxObject.
        /// </summary>
        /// <param name="browseOptions">
        /// When accessing some data elements like a survey dataset, it could take a very long time retrieving properties
        /// when accessing the layers in the survey dataset. The browseOption allows data information to be retrieved without 
        /// actually accessing the datasets and in most cases this can make a huge improvement when accessing data.
        /// </param>
        public override ESRI.ArcGIS.Geodatabase.IDataElement GetDataElement(ESRI.ArcGIS.Geodatabase.IDEBrowseOptions browseOptions)
        {
            // The connection string is always set. Metadata is read, and possibly loaded from the
            // file, only when the browse options ask for it.
            DEGisqConnectionFileClass dataElement = new DEGisqConnectionFileClass();

            // Check how much information we need to return
            if (browseOptions.RetrieveFullProperties)
                RetrieveDEFullProperties(dataElement);
            else
                RetrieveDEBaseProperties(dataElement);
            
            //add any other objects that need to be returned depending on the retrieval option
            dataElement.ConnectionString = m_ConnFile.ConnectionString;
            if (browseOptions.RetrieveMetadata)
            {
                dataElement.MetadataRetrieved = true;
                dataElement.Metadata = Metadata;
            }
            else
                dataElement.MetadataRetrieved = false;

            return dataElement;
        }

        /// <summary>
        /// Returns an IDEGxObject with *only basic information* returned from the base class.
        /// </summary>
        /// <param name="dataElement">A reference to an ESRI.ArcGIS.Geodatabase.IDataElement interface (in,out)</param> 
        public override void RetrieveDEBaseProperties(ESRI.ArcGIS.Geodatabase.IDataElement dataElement)
        {
            // Get the connection file object in order to retrieve the connection file object properties
            (dataElement as DEGisqConnectionFileClass).ConnectionFileObject = this;

            //Create the data element that will hold all the search information for the GxObject
            dataElement.FullPropsRetrieved = false;
        }

        /// <summary>
        /// Returns an IDEGxObject with *all information* returned from the base class.
        /// </summary>
        /// <param name="dataElement">A reference to an ESRI.ArcGIS.Geodatabase.IDataElement interface (in,out)</param> 
        public override void RetrieveDEFullProperties(ESRI.ArcGIS.Geodatabase.IDataElement dataElement)
        {
            // Get the connection file object in order to retrieve the connection file object properties
            (dataElement as DEGisqConnectionFileClass).ConnectionFileObject = this;

            //Create the data element that will hold all the search information for the GxObject
            dataElement.FullPropsRetrieved = true;
        }

        #region Local functions

        /// <summary>
        /// Sets icons as in Personal Geodatabase
        /// </summary>
        private void SetBitmaps()
        {
            try
            {

                // The icons come from a standard database item so that this item looks like a
                // personal geodatabase. If that fails, all four icon indexes fall back to 0.
                IGxObjectUI gxp = new GxDatabaseClass();
                m_SmallImage = gxp.SmallImage;
                m_SmallImageSelected = gxp.SmallSelectedImage;
                m_LargeImage = gxp.LargeImage;
                m_LargeImageSelected = gxp.LargeSelectedImage;
            }
            catch
            {
                m_SmallImage = 0;
                m_SmallImageSelected = 0;
                m_LargeImage = 0;
                m_LargeImageSelected = 0;
            }
        }

        /// <summary>
        /// Sets the names for this item
        /// </summary>
        /// <param name="newName"></param>
        private void SetNames( String newName, bool force = false )
        {
            // The previous error is cleared on every call, even when the name is unchanged and
            // nothing is reloaded.
            m_ExCreateDb = null;
            if (newName != null)
            {
                // Reloading happens only for a new path, unless force is set. The names are
                // updated before anything is opened, so they stay changed even if opening fails.
                if (force || m_Names == null || m_Names[0] != newName)
                {
                    // Set connection file
                    SetConnectionFileName(newName);

                    // Create connection, workspace factory and workspace
                    try
                    {                        
                        if (m_Workspace != null)
                        {
                            // The old workspace is released before the file is opened again, so
                            // the previous COM object is not kept alive.
                            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(m_Workspace);
                            m_Workspace = null;
                        }
                        m_WorkspaceName = null;

                        m_ConnFile = new ConnectionFile(m_Names[0], false);
                        m_Db = DbFactory.CreateDb( m_ConnFile );
                        // The workspace factory is created once and reused for later names. It is
                        // cleared only on failure.
                        if (m_WorkspaceFactory == null)
                        {
                            // Instantiate workspace factory
                            Type type = GISquirrelUtilities.GetWorkspaceType(m_ConnFile);
                            m_WorkspaceFactory = (IWorkspaceFactory)Activator.CreateInstance(type);
                        }
                   
                        m_Workspace = m_WorkspaceFactory.OpenFromFile(m_ConnFile.File, 0);

                        // Workspace name
                        m_WorkspaceName = new WorkspaceNameClass();
                        m_WorkspaceName.BrowseName = m_Names[2];
                        m_WorkspaceName.PathName = m_Names[0];
                        m_WorkspaceName.ConnectionProperties = m_Workspace.ConnectionProperties;
                        // The factory's class ID is stored as its ProgID value.
                        m_WorkspaceName.WorkspaceFactoryProgID = m_WorkspaceFactory.GetClassID().Value.ToString();

                        m_Category = m_WorkspaceName.Category;
                            
                        // The item is marked valid only after the workspace and its name were
                        // fully built. Any exception in between leaves every connection field null
                        // and keeps the message for Connect.
                        m_IsValid = true;
                        if(force && m_Catalog != null)
                            m_Catalog.ObjectChanged(this);
                    }
                    catch (Exception ex)
                    {
                        m_ExCreateDb = ex.Message;
                        m_IsValid = false;
                        m_Db = null;
                        m_WorkspaceFactory = null;
                        m_Workspace = null;
                        m_WorkspaceName = null;
                        m_Category = null;
                    }
                }
            }            
        }

        private void SetConnectionFileName( String newName )
        {
            // A null or empty name leaves all three names unchanged.
            if (!String.IsNullOrEmpty(newName))
            {
                m_Names[0] = newName;
                m_Names[1] = Path.GetFileName(newName);
                m_Names[2] = Path.GetFileNameWithoutExtension(newName);
            }
        }

        private void DestroySdeWorkspace()
        {
            try
            {
                // Check for sde file existance
                if (m_SdeWsName != null && File.Exists(m_SdeWsName.PathName))
                {
                    // Delete sde file
                    File.Delete(m_SdeWsName.PathName);
                    // Release workspace name object
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(m_SdeWsName);
                    // Clear reference
                    m_SdeWsName = null;
                }
            }
            catch { }
        }

        // Check for main ArcMap window
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32")]
        static extern IntPtr GetLastActivePopup(
            IntPtr hWndOwner
        );

        #endregion Local functions
    }
}

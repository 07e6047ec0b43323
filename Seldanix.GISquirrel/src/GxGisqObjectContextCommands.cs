/*
 * Defines the GISquirrel context menus and commands that ArcCatalog shows for connection file
 * items. The abstract command base copies its bitmap, caption, message and tooltip in OnCreate
 * from a built-in template command, found either by GUID or by searching a template menu. The
 * abstract menu base registers menus in three command bar categories and can take its caption from
 * a template menu. ConnectionFileContextMenu lists items by GUID, and several of those GUIDs are
 * the Guid attributes of classes in this file. Each concrete command acts on the catalog's
 * selected object when it is a GxGisqConnectionFileClass, and its Enabled state depends on
 * IsConnected. NewFeatureClassCommand opens a modal WPF window whose view model raises an event;
 * the handler inserts the feature class unless one already exists.
 */
using System;
using ESRI.ArcGIS.ADF.BaseClasses;
using ESRI.ArcGIS.Framework;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Catalog;
using System.Windows;
using System.Windows.Interop;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.esriSystem;

namespace Seldanix.GISquirrel
{
    #region BaseCommands

    /// <summary>
    /// Base for the connection file commands. Subclasses set _templateCmdGuid in their constructor
    /// so that OnCreate can copy the look of an existing command.
    /// </summary>
    [ComVisible(false)]
    public abstract class GISquirrelCatalogObjectContextCommand : BaseCommand
    {
        /// <summary>
        /// _templateCmdGuid is the GUID string of the template command; _templateCmd caches the
        /// command item once TemplateCommand has found it.
        /// </summary>
        protected string _templateCmdGuid;
        protected ICommandItem _templateCmd;

        protected IApplication _app;
        /// <summary>
        /// Set by OnCreate and null outside ArcCatalog, which keeps every subclass's Enabled
        /// property false there.
        /// </summary>
        protected IGxApplication _arcCatApp;

        protected int _bitmap;
        protected string _message;
        /// <summary>
        /// Starts empty so that Name and Caption work even when no template is found.
        /// </summary>
        protected string _caption = String.Empty;
        protected string _tooltip;

        /// <summary>
        /// Adds the class under the given registry key to the GxShortcutContextMenuCommands
        /// category.
        /// </summary>
        [ComRegisterFunction()]
        public static void Reg(string regKey)
        {
            GxShortcutContextMenuCommands.Register(regKey);
        }

        [ComUnregisterFunction()]
        public static void Unreg(string regKey)
        {
            GxShortcutContextMenuCommands.Unregister(regKey);
        }

        protected abstract string TemplateMenuProgId { get; }

        /// <summary>
        /// Looks the template up by GUID through the extension's application and caches it only
        /// when it is found, so a miss is retried on the next read. OnCreate reads the field, not
        /// this property, so OnCreate's first branch runs only after this property has been read.
        /// </summary>
        protected ICommandItem TemplateCommand
        {
            get
            {
                if (_templateCmd == null && !String.IsNullOrEmpty(_templateCmdGuid))
                {
                    UID templateCmdUid = new UIDClass();
                    templateCmdUid.Value = _templateCmdGuid;
                    _templateCmd = GISquirrelExtension.Application.Document.CommandBars.Find(templateCmdUid, false, false);
                }

                return _templateCmd;
            }
        }

        public override int Bitmap
        {
            get
            {
                return _bitmap;
            }
        }
        public override string Caption
        {
            get
            {
                return _caption;
            }
        }
        public override string Category
        {
            get
            {
                return Properties.Resources.ApplicationName;
            }
        }
        public abstract override bool Enabled
        {
            get;
        }
        public override string Message
        {
            get
            {
                return _message;
            }
        }
        public override string Name
        {
            get
            {
                // Example: category "GISquirrel" with caption "Connect Database" gives
                // "GISquirrel_ConnectDatabase". Caption is empty until a template gives one.
                return Category + "_" + Caption.Replace(" ", String.Empty);
            }
        }
        public override string Tooltip
        {
            get
            {
                return _tooltip;
            }
        }

        public abstract override void OnClick();

        /// <summary>
        /// IApplication is a hard cast, so any other hook throws, while IGxApplication is a soft
        /// cast. Lookup order: the cached item, then a search of the command bars by GUID, then the
        /// items of TemplateMenuProgId. If none is found, the caption stays empty and the other
        /// fields keep their defaults.
        /// </summary>
        public override void OnCreate(object hook)
        {
            _app = (ESRI.ArcGIS.Framework.IApplication)hook;
            _arcCatApp = hook as ESRI.ArcGIS.CatalogUI.IGxApplication;

            if (_templateCmd != null)
            {
                _bitmap = ((ICommand)_templateCmd).Bitmap;
                _message = _templateCmd.Message;
                _caption = _templateCmd.Caption;
                _tooltip = _templateCmd.Tooltip;
            }
            else if (_app != null)
            {
                UID templateCmdUid = new UIDClass();
                templateCmdUid.Value = _templateCmdGuid;
                ICommandItem templateCmd = _app.Document.CommandBars.Find(templateCmdUid, false, false);
                if (templateCmd != null)
                {
                    _bitmap = ((ICommand)templateCmd).Bitmap;
                    _message = templateCmd.Message;
                    _caption = templateCmd.Caption;
                    _tooltip = templateCmd.Tooltip;
                }
                else if (!String.IsNullOrEmpty(TemplateMenuProgId))
                {
                    // The same UID object is reused with the template menu's ProgId for the
                    // fallback search.
                    templateCmdUid.Value = TemplateMenuProgId;
                    ICommandBar templateMenu = _app.Document.CommandBars.Find(templateCmdUid, false, false) as ICommandBar;
                    if (templateMenu != null)
                    {
                        for (int i = 0; i < templateMenu.Count; i++)
                        {
                            templateCmd = templateMenu[i];
                            // This is a case-sensitive string comparison against the item's ID, so
                            // braces and letter case must match the stored GUID text exactly.
                            if (templateCmd.ID.Value as string == _templateCmdGuid)
                            {
                                _bitmap = ((ICommand)templateCmd).Bitmap;
                                _message = templateCmd.Message;
                                _caption = templateCmd.Caption;
                                _tooltip = templateCmd.Tooltip;
                                break;
                            }
                        }
                    }
                }
            }
        }        
    }

    /// <summary>
    /// Base for the plugin's menus. Each subclass supplies the ProgId of a built-in menu from which
    /// it can borrow a caption.
    /// </summary>
    [ComVisible(false)]
    public abstract class GIsquirrelCatalogObjectMenu : BaseMenu
    {
        [ComRegisterFunction()]
        [ComVisible(false)]
        static void RegisterFunction(Type registerType)
        {
            ArcGISCategoryRegistration(registerType);
        }

        [ComUnregisterFunction()]
        [ComVisible(false)]
        static void UnregisterFunction(Type registerType)
        {
            ArcGISCategoryUnregistration(registerType);
        }

        static void ArcGISCategoryRegistration(Type registerType)
        {
            // Example: the GUID 7BDCC364-B150-4956-A862-6F1E3A2BDB38 formats as
            // HKEY_CLASSES_ROOT\CLSID\{7bdcc364-b150-4956-a862-6f1e3a2bdb38}. The doubled braces
            // become literal braces, and Guid.ToString gives lower case.
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);
            // Registers the key with GxCommandBars, MxCommandBars and GMxCommandBars;
            // unregistration removes it from the same three.
            GxCommandBars.Register(regKey);
            MxCommandBars.Register(regKey);
            GMxCommandBars.Register(regKey);
        }

        static void ArcGISCategoryUnregistration(Type registerType)
        {
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);
            GxCommandBars.Unregister(regKey);
            MxCommandBars.Unregister(regKey);
            GMxCommandBars.Unregister(regKey);
        }

        protected string _caption = String.Empty;
        protected abstract string TemplateMenuProgId { get; }
        
        public override string Caption
        {
            get
            {
                return _caption;
            }
        }

        /// <summary>
        /// The application name followed by the class name, e.g. "GISquirrelConnectionFileNewMenu",
        /// so each menu has its own name.
        /// </summary>
        public override string Name
        {
            get
            {
                return String.Format("{0}{1}", Properties.Resources.ApplicationName, GetType().Name);
            }
        }

        /// <summary>
        /// Keeps the caption already set by the constructor when there is no application or no
        /// template menu is found.
        /// </summary>
        protected void GetCaptionFromTemplate()
        {
            if (GISquirrelExtension.Application != null)
            {
                UID uid = new UIDClass();
                uid.Value = TemplateMenuProgId;
                ICommandItem templateCmd = GISquirrelExtension.Application.Document.CommandBars.Find(uid, false, false);
                if (templateCmd != null)
                {
                    _caption = templateCmd.Caption;
                }
            }
        }
    }
    #endregion
    #region ConnectionFile

    [ComVisible(true)]
    [Guid("7BDCC364-B150-4956-A862-6F1E3A2BDB38")]
    [ProgId("GISquirrelPlugin.ConnectionFileContextMenu")]
    public class ConnectionFileContextMenu : GIsquirrelCatalogObjectMenu
    {
        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxOleDBDatabaseContextMenu"; }
        }

        /// <summary>
        /// Items appear in the order they are added. Each BeginGroup starts a new group before the
        /// next item, giving four groups; the last group holds this file's connect, disconnect and
        /// properties commands among others.
        /// </summary>
        public ConnectionFileContextMenu()
        {
            AddItem(new Guid("{C637B93D-0FA5-11D3-9F4F-00C04F6BC69E}"));
            AddItem(new Guid("{C637B93E-0FA5-11D3-9F4F-00C04F6BC69E}"));
            AddItem(new Guid("{25C0E6C1-CD06-11D2-9F40-00C04F6BC626}"));
            AddItem(new Guid("{25C0E6C3-CD06-11D2-9F40-00C04F6BC626}"));
            AddItem(new Guid("{25C0E6C4-CD06-11D2-9F40-00C04F6BC626}"));
          
            BeginGroup();
            // This GUID is ConnectionFileNewMenu, and the first item of the next group is
            // ConnectionFileImportMenu.
            AddItem(new Guid("{B5924966-B076-47BF-9E01-68190710B2DF}"));
           
            BeginGroup();
            AddItem(new Guid("{7A3E24D6-CA19-4A50-9729-C6B9D1C8912D}"));
            AddItem(new Guid("{BCAC817F-52CC-4D13-AAA4-A59EA1FAAABE}"));

            BeginGroup();
            AddItem(new Guid("{AB1B31B9-3C48-47A6-A41A-33A1285E326E}"));
            AddItem(new Guid("{89AE8D52-DF39-4AE1-B498-E73BC8046D0C}"));
            AddItem(new Guid("{E0B19C91-9CB0-4163-8905-678F63A3D28B}"));
            AddItem(new Guid("{BC4B8318-60E1-41EA-8480-42F48B2482F2}"));
        }
    }

    /// <summary>
    /// Shared base for commands on connection file items. It fixes the template menu that OnCreate
    /// searches when the template command is not found directly.
    /// </summary>
    [ComVisible(false)]
    public abstract class ConnectionFileContextCommand : GISquirrelCatalogObjectContextCommand
    {
        public abstract override bool Enabled
        {
            get;
        }

        public abstract override void OnClick();

        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxOleDBDatabaseContextMenu"; }
        }
    }

    [ComVisible(true)]
    [Guid("AB1B31B9-3C48-47A6-A41A-33A1285E326E")]
    [ProgId("GISquirrelPlugin.ConnectDatabaseCommand")]
    public class ConnectDatabaseCommand : ConnectionFileContextCommand
    {
        public ConnectDatabaseCommand()
        {
            _templateCmdGuid = "{E9EEFEE3-AF2F-45FE-9EA7-5CCE5CDFD963}";
        }

        public override bool Enabled
        {
            get
            {
                // Enabled only when a GISquirrel connection file is selected and not yet
                // connected. OnClick checks again because the selection or state can change
                // between the two calls.
                if (_arcCatApp != null)
                {
                    GxGisqConnectionFileClass gxGisqConnectionFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                    return gxGisqConnectionFile != null && !gxGisqConnectionFile.IsConnected;
                }
                return false;
            }
        }

        public override void OnClick()
        {
            if (_arcCatApp != null)
            {
                GxGisqConnectionFileClass gxGisqConnectionFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                if (gxGisqConnectionFile != null && !gxGisqConnectionFile.IsConnected)
                {
                    gxGisqConnectionFile.Connect();

                    // Connect reports failure through ConnectionErrorMessage rather than by
                    // throwing, also when it fails after the connection is open. An empty message
                    // means nothing is shown.
                    if (!String.IsNullOrEmpty(gxGisqConnectionFile.ConnectionErrorMessage))
                    {
                        // The error text appears in a WPF MessageBox with a stop icon and the
                        // application name as title.
                        MessageBox.Show(gxGisqConnectionFile.ConnectionErrorMessage, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                }
            }
        }
    }

    [ComVisible(true)]
    [Guid("89AE8D52-DF39-4AE1-B498-E73BC8046D0C")]
    [ProgId("GISquirrelPlugin.DisconnectDatabaseCommand")]
    public class DisconnectDatabaseCommand : ConnectionFileContextCommand
    {
        public DisconnectDatabaseCommand()
        {
            _templateCmdGuid = "{0DDD91DA-E5FA-11D2-9F60-00C04F6BC626}";
        }

        public override bool Enabled
        {
            get
            {
                if (_arcCatApp != null)
                {
                    GxGisqConnectionFileClass gxGisqConnectionFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                    // The mirror of ConnectDatabaseCommand: enabled only while the selected
                    // connection file is connected.
                    return gxGisqConnectionFile != null && gxGisqConnectionFile.IsConnected;
                }
                return false;
            }
        }

        public override void OnClick()
        {
            if (_arcCatApp != null)
            {
                GxGisqConnectionFileClass gxGisqConnectionFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                if (gxGisqConnectionFile != null && gxGisqConnectionFile.IsConnected)
                {
                    gxGisqConnectionFile.Disconnect();
                }
            }
        }
    }

    [ComVisible(true)]
    [Guid("BC4B8318-60E1-41EA-8480-42F48B2482F2")]
    [ProgId("GISquirrelPlugin.ConnectionPropertiesCommand")]
    public class ConnectionPropertiesCommand : ConnectionFileContextCommand
    {
        public ConnectionPropertiesCommand()
        {
            _templateCmdGuid = "{25C0E6DD-CD06-11D2-9F40-00C04F6BC626}";
        }

        public override bool Enabled
        {
            get
            {
                // Unlike connect and disconnect, this is enabled for any selected GISquirrel
                // connection file, connected or not.
                return _arcCatApp != null && 
                    _arcCatApp.Catalog.SelectedObject is GxGisqConnectionFileClass;
            }
        }

        public override void OnClick()
        {
            if (_arcCatApp != null)
            {
                GxGisqConnectionFileClass gxGisqConnectionFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                if (gxGisqConnectionFile != null)
                {
                    // The application window handle is passed as the parent for the properties
                    // dialog.
                    gxGisqConnectionFile.EditProperties(_app.hWnd);
                }
            }
        }
    }

    [ComVisible(true)]
    [Guid("B5924966-B076-47BF-9E01-68190710B2DF")]
    [ProgId("GISquirrelPlugin.GISquirrelConnectionFileNewMenu")]
    public class ConnectionFileNewMenu : GIsquirrelCatalogObjectMenu
    {
        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxDatabaseNewMenu"; }
        }

        public ConnectionFileNewMenu()
        {
            // Default caption, in which the ampersand marks the access key. It is replaced when
            // the template menu is found.
            _caption = "&New";
            GetCaptionFromTemplate();
            AddItem(new Guid("{B51E6B34-58D0-4735-8C5E-A85748FF646D}"));
        }
    }

    [ComVisible(true)]
    [Guid("B51E6B34-58D0-4735-8C5E-A85748FF646D")]
    [ProgId("GISquirrelPlugin.NewFeatureClassCommand")]
    public class NewFeatureClassCommand : ConnectionFileContextCommand
    {
        public NewFeatureClassCommand()
        {
            _templateCmdGuid = "{42D82D65-4D96-11D2-AAD2-00C04FA33A15}";
        }

        /// <summary>
        /// Creating a feature class needs an open connection, so the command stays disabled until
        /// the selected connection file is connected.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                if (_arcCatApp != null)
                {
                    GxGisqConnectionFileClass gxGisqConnectionFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                    return gxGisqConnectionFile != null && gxGisqConnectionFile.IsConnected;
                }
                return false;
            }
        }

        public override void OnClick()
        {
            if (_arcCatApp != null)
            {
                GxGisqConnectionFileClass gxGisqConnectionFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                if (gxGisqConnectionFile != null && gxGisqConnectionFile.IsConnected)
                {
                    ShowFeatureClassNewWindow();
                }
            }
        }

        /// <summary>
        /// Reads the selection from _arcCatApp.SelectedObject, whereas OnClick reads
        /// Catalog.SelectedObject. Any exception while the window is built or shown is reported,
        /// and the cursor is reset in the finally block.
        /// </summary>
        private void ShowFeatureClassNewWindow()
        {
            if (_app != null && _arcCatApp != null)
            {
                IGxObject selObj = _arcCatApp.SelectedObject;
                GxGisqConnectionFileClass gxObjConnFile = selObj as GxGisqConnectionFileClass;
                if (gxObjConnFile != null)
                {
                    try
                    {
                        ArcObjectsUtilitiesClass.ShowWaitCursor();

                        // Prepare ViewModel to pass to the View
                        FeatureClassEditWindow newWin = new FeatureClassEditWindow();
                        // The view model gets the application, the window type and the connection
                        // file's FullName, which it uses to know where to create the class.
                        FeatureClassEditViewModel vm = new FeatureClassEditViewModel(_app, WindowType.NewFeatureClass, gxObjConnFile.FullName);
                        newWin.DataContext = vm;
                       
                        // Runs when the view model raises its close event. Only dbFClass is used
                        // here; a null value skips the insert and just refreshes and closes the
                        // window.
                        vm.CloseFeatureClassWindowEvent += new FeatureClassEditViewModel.CloseFeatureClassWindowEventEventHandler(
                            (dbFClass, originalFeatureClassName, geoFeatureLayer, addLayerToMap, importmethod) =>
                            {
                                DbBaseClass connDb = null;
                                try
                                {
                                    if (dbFClass != null)
                                    {
                                        // Each event opens its own connection from the feature
                                        // class's connection file, and the finally block closes it
                                        // even when the count or the insert fails.
                                        connDb = DbFactory.CreateDb(dbFClass.ConnectionFile);
                                        connDb.OpenConnection();

                                        // A count above zero means the name is already taken. A
                                        // message is shown, but the window still refreshes and
                                        // closes as after a successful insert.
                                        if (connDb.CountFeatureClass(dbFClass) > 0)
                                            MessageBox.Show(String.Format("Feature class '{0}' already exists.", dbFClass.Name), Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                                        else
                                            connDb.InsertFeatureClass(dbFClass);
                                        // When the count or insert throws, the window stays open.
                                    }
                                    gxObjConnFile.Refresh();
                                    newWin.Close();
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Stop);
                                }
                                finally
                                {
                                    if (connDb != null) connDb.CloseConnection();
                                }
                            }
                        );

                        // Setting the ArcGIS main window as the owner keeps the modal WPF dialog
                        // in front of it. ShowDialog blocks until the event handler closes the
                        // window or the user does.
                        WindowInteropHelper helper = new WindowInteropHelper(newWin);
                        helper.Owner = new IntPtr(_app.hWnd);
                        newWin.ShowDialog();
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        ArcObjectsUtilitiesClass.ShowDefaultCursor();
                    }
                }
            }
        }
    }

    [ComVisible(true)]
    [Guid("7A3E24D6-CA19-4A50-9729-C6B9D1C8912D")]
    [ProgId("GISquirrelPlugin.ConnectionFileImportMenu")]
    public class ConnectionFileImportMenu : GIsquirrelCatalogObjectMenu
    {
        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxDatabaseImportMenu"; }
        }

        /// <summary>
        /// The default caption is replaced by the template menu's caption when that menu is found;
        /// the two item GUIDs are import commands.
        /// </summary>
        public ConnectionFileImportMenu()
        {
            _caption = "&Import";
            GetCaptionFromTemplate();
            AddItem(new Guid("{6DF1ABAF-1C67-478E-81B8-DA4CB4182953}"));
            AddItem(new Guid("{9A64F267-9994-4057-B8B5-47F88201E6C2}"));
        }
    }

    /// <summary>
    /// Import commands use the database import menu as their template source and must still supply
    /// Enabled and OnClick themselves.
    /// </summary>
    [ComVisible(false)]
    public abstract class ConnectionFileImportCommand : GISquirrelCatalogObjectContextCommand
    {
        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxDatabaseImportMenu"; }
        }
    }
    #endregion
}

/*
 * Defines the GISquirrel context menu for a feature class in ArcCatalog, the contents of its
 * Export submenu, and the commands behind it. Menus are built from item GUIDs, several of which
 * are the Guid attributes of the menu and command classes declared here. Abstract bases fix the
 * ArcGIS template menu each command belongs to. Export commands set ContextMenuCall on the
 * selected datasets and then execute the inherited TemplateCommand. Single-class variants first
 * shrink a multi-item selection to its first item, while multi-class variants also accept a
 * connected connection file. The load command opens a modal LoadDataWindow and passes its result
 * to DbFeatureClass.LoadData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Framework;
using System.Windows;

namespace Seldanix.GISquirrel
{
    #region FeatureCLass context menu abstract classes

    [ComVisible(true)]
    [Guid("09C24D7E-7FC4-41A3-97CB-4198EE7311B0")]
    [ProgId("GISquirrelPlugin.FeatureClassContextMenu")]
    public class FeatureClassContextMenu : GIsquirrelCatalogObjectMenu
    {
        #region Overriden Class Methods
        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxStandaloneFeatureClassContextMenu"; }
        }

        #endregion

        #region Constructor

        public FeatureClassContextMenu()
            : base()
        {
            // Of these GUIDs, 1DB98243 is the FeatureClassExportMenu declared below and FD4A0427
            // is FeatureClassLoadDataMenu. Each BeginGroup starts a new group, so the item after
            // it appears below a separator.
            AddItem(new Guid("C637B93D-0FA5-11D3-9F4F-00C04F6BC69E"));
            AddItem(new Guid("25C0E6C1-CD06-11D2-9F40-00C04F6BC626"));
            AddItem(new Guid("25C0E6C3-CD06-11D2-9F40-00C04F6BC626"));
            BeginGroup();
            AddItem(new Guid("849FE31F-BAC9-11D1-9ABB-080009EC734B"));
            BeginGroup();
            AddItem(new Guid("1DB98243-88C0-414D-A5A2-86EBC47A3D11"));
            BeginGroup();
            AddItem(new Guid("FD4A0427-FF4F-4A81-BC41-FAA3CF2B59DA"));
            BeginGroup();
            AddItem(new Guid("20724105-BAB8-11D1-9ABA-080009EC734B"));
        }

        #endregion
    }

    #endregion

    #region FeatureClass context command abstract classes

    [ComVisible(false)]
    public abstract class GISquirrelFeatureClassContextCommand : GISquirrelCatalogObjectContextCommand
    {
        #region Overriden Class Methods

        /// <summary>
        /// Re-declaring Enabled as abstract forces every concrete feature class command to supply
        /// its own enabling rule.
        /// </summary>
        public abstract override bool Enabled { get; }

        /// <summary>
        /// Feature class commands default to the standalone feature class context menu as their
        /// template; the load and export subclasses override this.
        /// </summary>
        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxStandaloneFeatureClassContextMenu"; }
        }

        #endregion
    }

    #endregion

    #region FeatureClass load data commands

    [ComVisible(true)]
    [Guid("0F892D6F-1C64-42FE-97FD-BDF5D30D1DBB")]
    [ProgId("GISquirrelPlugin.FeatureClassLoadDataCommand")]
    public class FeatureClassLoadDataCommand : GISquirrelFeatureClassContextCommand
    {
        #region Overriden Class Methods
        protected override string TemplateMenuProgId
        {
            get { return "esriGeodatabaseDistributedUI.LoadDataMenu"; }
        }
        #endregion

        #region Constructor

        public FeatureClassLoadDataCommand()
            : base()
        {
            // Sets a braced GUID string for the template command, plus the message, caption and
            // tooltip strings this command shows.
            _templateCmdGuid = "{B24E3F8A-DFF7-40F6-A354-0697728B55D5}";
            _message = "Load data...";
            _caption = "Load data...";
            _tooltip = "Load data from one or more data sources into feature class";
        }

        #endregion

        #region Overriden Class Methods

        /// <summary>
        /// Enabled only when the selected dataset's DbFeatureClass has DataSourceType Table; any
        /// other data source type greys the command out.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                if (_arcCatApp != null)
                {
                    GxGisqDatasetClass datasetClass = _arcCatApp.Catalog.SelectedObject as GxGisqDatasetClass;
                    if (datasetClass != null)
                    {
                        return datasetClass.DbFeatureClass.DataSourceType ==
                               DbFeatureClass.DataSourceTypeEnum.Table;
                    }
                }

                return false;
            }
        }

        //
        // event to show loading everything into this feature class from a source feature class
        //
        public override void OnClick()
        {
            if (_arcCatApp != null)
            {
                // The same selected object supplies fc.Dataset to the view model and
                // fc.DbFeatureClass as the load target in the close handler.
                IGxObject gxObject = _arcCatApp.Catalog.SelectedObject;

                GxGisqDatasetClass fc = gxObject as GxGisqDatasetClass;

                if (fc != null)
                {
                    var loadDataWindow = new LoadDataWindow();
                    // CenterOwner centers the window over the owner set below from the ArcGIS hWnd
                    // before ShowDialog runs.
                    loadDataWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

                    var loadDataViewModel = new LoadDataViewModel(this._app, fc.Dataset);
                    loadDataWindow.DataContext = loadDataViewModel;

                    // The handler receives the chosen data source strings, a field map and a where
                    // clause, and it closes the window before doing anything else.
                    loadDataViewModel.CloseLoadDataWindowEvent +=
                        ((List<string> dataSources, Dictionary<string, string> fieldMap, string whereClause) =>
                        {
                            loadDataWindow.Close();

                            // Loading is skipped when the target has no DbFeatureClass or no data
                            // sources were chosen; the field map and where clause are not checked
                            // here.
                            if (fc.DbFeatureClass != null && dataSources != null && dataSources.Any())
                            {
                                // LoadData runs inside the close handler while ShowDialog is still
                                // on the call stack, and the ArcGIS status bar is passed to it.
                                fc.DbFeatureClass.LoadData(dataSources, fieldMap, whereClause, this._app.StatusBar);
                            }
                        });

                    WindowInteropHelper windowInteropHelper = new WindowInteropHelper(loadDataWindow);
                    windowInteropHelper.Owner = new IntPtr(_app.hWnd);
                    loadDataWindow.ShowDialog();
                }
            }
        }

        #endregion
    }
    #endregion

    #region FeatureClass context menu

    [ComVisible(true)]
    [Guid("1DB98243-88C0-414D-A5A2-86EBC47A3D11")]
    [ProgId("GISquirrelPlugin.FeatureClassExportMenu")]
    public class FeatureClassExportMenu : GIsquirrelCatalogObjectMenu
    {
        #region Overriden Class Methods
        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxSDCFeatureClassExportMenu"; }
        }
        #endregion

        #region Constructor

        public FeatureClassExportMenu()
            : base()
        {
            _caption = "&Export";
            GetCaptionFromTemplate();
            // These four GUIDs are, in order, FeatureClassToGeodatabaseCommand,
            // FeatureClassesToGeodatabaseCommand, FeatureClassToShapefileCommand and
            // FeatureClassesToShapefileCommand, all declared below.
            base.AddItem(new Guid("8C283E68-89B0-439D-829B-1EDDD0E68A68"));
            base.AddItem(new Guid("3D2D3BFF-3527-4F73-AA45-C0A43457D8F6"));
            base.AddItem(new Guid("5C0BC866-A6A4-41FE-B6FA-3837829E9B4C"));
            base.AddItem(new Guid("0A7A68EB-9921-48FC-B088-63111D923703"));
        }

        #endregion
    }

    #endregion

    #region FeatureClass export commands

    [ComVisible(false)]
    public abstract class FeatureClassExportCommand : GISquirrelFeatureClassContextCommand
    {
        #region Overriden Class Methods

        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxSDCFeatureClassExportMenu"; }
        }

        public override void OnClick()
        {
            // The click is ignored unless ArcCatalog, a selection object and a template command
            // all exist.
            if (_arcCatApp != null && _arcCatApp.Catalog.Selection != null && this.TemplateCommand != null)
            {
                //// make sure that single featureclass selection menu items always work on the right featureclass
                //// in cases where window and catalog events get mixed up and the object selected object list is longer
                //// than one item
                switch (_arcCatApp.Catalog.Selection.Count)
                {
                    // Counts 0 and 1 share one branch. With an empty selection and no
                    // SelectedObject it returns before Execute. Otherwise only SelectedObject is
                    // flagged, and a selection that is not a dataset still reaches Execute without
                    // a flag.
                    case 0:
                    case 1:
                        if (_arcCatApp.Catalog.Selection.Count == 0 && _arcCatApp.Catalog.SelectedObject == null)
                        {
                            return;
                        }
                        GxGisqDatasetClass datasetClass =
                            _arcCatApp.Catalog.SelectedObject as GxGisqDatasetClass;
                        if (datasetClass != null)
                        {
                            datasetClass.ContextMenuCall = true;
                        }
                        break;
                    // With two or more items, every dataset in the selection is flagged and other
                    // objects are skipped; for example, datasets A and B plus a folder flag only A
                    // and B.
                    default:
                        var enumGxObject = this._arcCatApp.Selection.SelectedObjects;
                        // The first item is read outside the loop, and the loop then walks the
                        // remaining items until Next returns null.
                        GxGisqDatasetClass selectedDatasetClass = enumGxObject.Next() as GxGisqDatasetClass;
                        if (selectedDatasetClass != null)
                        {
                            selectedDatasetClass.ContextMenuCall = true;
                        }
                        IGxObject gxObject;
                        while ((gxObject = enumGxObject.Next()) != null)
                        {
                            if ((selectedDatasetClass = (gxObject as GxGisqDatasetClass)) != null)
                            {
                                selectedDatasetClass.ContextMenuCall = true;
                            }
                        }
                        break;
                }

                // Execute runs once all flags are set, for every count except the empty case
                // above.
                TemplateCommand.Execute();
            }
        }

        #endregion
    }

    [ComVisible(false)]
    public abstract class FeatureClassExportCommandSingle : FeatureClassExportCommand
    {
        #region Overriden Class Methods

        /// <summary>
        /// Enabled only when the primary selected object is a GISquirrel dataset.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                if (_arcCatApp != null)
                {
                    GxGisqDatasetClass datasetClass =
                        _arcCatApp.Catalog.SelectedObject as GxGisqDatasetClass;
                    return datasetClass != null;
                }

                return false;
            }
        }

        public override void OnClick()
        {
            if (_arcCatApp != null && _arcCatApp.Catalog.Selection != null)
            {
                // With more than one item selected, the first item from the enumerator is kept and
                // every later one is unselected; a selection of A, B and C leaves only A, so
                // base.OnClick takes its count-1 branch.
                if (_arcCatApp.Catalog.Selection.Count > 1)
                {
                    var selection = _arcCatApp.Catalog.Selection;
                    var selectionEnum = selection.SelectedObjects;
                    var selObject = selectionEnum.Next();
                    while ((selObject = selectionEnum.Next()) != null)
                    {
                        selection.Unselect(selObject, null);
                    }
                }
                // Also reached with zero or one selected items, in which case nothing is
                // unselected.
                base.OnClick();
            }
        }

        #endregion
    }

    [ComVisible(false)]
    public abstract class FeatureClassExportCommandMultiple : FeatureClassExportCommand
    {
        /// <summary>
        /// Enabled for a selected dataset, or for a connection file only while it is connected; any
        /// other selection disables it.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                if (_arcCatApp != null)
                {
                    GxGisqDatasetClass datasetClass = _arcCatApp.Catalog.SelectedObject as GxGisqDatasetClass;
                    if (datasetClass != null)
                    {
                        return true;
                    }

                    GxGisqConnectionFileClass connFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                    if (connFile != null)
                    {
                        return connFile.IsConnected;
                    }
                }
                return false;
            }
        }
    }

    [ComVisible(true)]
    [Guid("8C283E68-89B0-439D-829B-1EDDD0E68A68")]
    [ProgId("GISquirrelPlugin.GISquirrelFeatureClassToGeodatabaseCommand")]
    public class FeatureClassToGeodatabaseCommand : FeatureClassExportCommandSingle
    {
        public FeatureClassToGeodatabaseCommand()
        {
            // Single-class commands use the singular ArcGIS ProgIDs; the multi-class commands
            // below use the plural FeatureClasses ones.
            _templateCmdGuid = "esriGeoprocessingUI.FeatureClassToGeodatabaseCmd";
        }
    }

    [ComVisible(true)]
    [Guid("3D2D3BFF-3527-4F73-AA45-C0A43457D8F6")]
    [ProgId("GISquirrelPlugin.FeatureClassesToGeodatabaseCommand")]
    public class FeatureClassesToGeodatabaseCommand : FeatureClassExportCommandMultiple
    {
        public FeatureClassesToGeodatabaseCommand()
        {
            _templateCmdGuid = "esriGeoprocessingUI.FeatureClassesToGeodatabaseCmd";
        }
    }

    [ComVisible(true)]
    [Guid("5C0BC866-A6A4-41FE-B6FA-3837829E9B4C")]
    [ProgId("GISquirrelPlugin.FeatureClassToShapefileCommand")]
    public class FeatureClassToShapefileCommand : FeatureClassExportCommandSingle
    {
        public FeatureClassToShapefileCommand()
        {
            _templateCmdGuid = "esriGeoprocessingUI.FeatureClassToShapefileCmd";
        }
    }

    [ComVisible(true)]
    [Guid("0A7A68EB-9921-48FC-B088-63111D923703")]
    [ProgId("GISquirrelPlugin.FeatureClassesToShapefileCommand")]
    public class FeatureClassesToShapefileCommand : FeatureClassExportCommandMultiple
    {
        public FeatureClassesToShapefileCommand()
        {
            _templateCmdGuid = "esriGeoprocessingUI.FeatureClassesToShapefileCmd";
        }
    }
    #endregion
}

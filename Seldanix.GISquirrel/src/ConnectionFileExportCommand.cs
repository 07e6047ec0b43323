/*
 * Builds the Export submenu shown for a GISquirrel connection file in ArcCatalog, and the two
 * commands it holds, which pass the export to ArcGIS geoprocessing commands for geodatabase or
 * shapefile output. The menu lists the commands by the same GUIDs the command classes register
 * under. Each command is enabled only when the selected connection file has children. On click it
 * sets ContextMenuCall on the file's dataset children and then executes the inherited
 * TemplateCommand, so the flags are set before Execute runs.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;

namespace Seldanix.GISquirrel
{
    #region DB exportcontext menu abstract classes

    /// <summary>
    /// COM-visible with a fixed GUID and ProgID so ArcGIS can create the menu by ProgID; the
    /// abstract command class below is marked ComVisible(false) and stays out of COM registration.
    /// </summary>
    [ComVisible(true)]
    [Guid("BCAC817F-52CC-4D13-AAA4-A59EA1FAAABE")]
    [ProgId("GISquirrelPlugin.ConnectionFileExportMenu")]
    public class ConnectionFileExportMenu : GIsquirrelCatalogObjectMenu
    {
        #region Overriden Class Methods

        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxDatabaseExportMenu"; }
        }

        #endregion

        #region Constructor

        public ConnectionFileExportMenu()
            : base()
        {
            _caption = "&Export";
            GetCaptionFromTemplate();

            // These two GUIDs are the Guid attributes of ConnectionFileExportToGeodatabaseCommand
            // and ConnectionFileExportToShapefileCommand further down, in that order, so the
            // geodatabase item comes first.
            base.AddItem(new Guid("F19383BD-8285-49E3-8BBE-ACF5FEC6509A"));
            base.AddItem(new Guid("F738BF4E-D767-4D68-B90E-BB482C67480D"));
        }

        #endregion
    }

    #endregion

    #region DB export commands abstract classes

    [ComVisible(false)]
    public abstract class ConnectionFileExportCommand : GISquirrelCatalogObjectContextCommand
    {
        #region Overriden Class Methods

        protected override string TemplateMenuProgId
        {
            get { return "esriCatalogUI.GxDatabaseExportMenu"; }
        }

        /// <summary>
        /// Needs an ArcCatalog application, a selected object that is a connection file, and at
        /// least one child; a connection file with no datasets leaves both commands greyed out.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                if (_arcCatApp != null)
                {
                    GxGisqConnectionFileClass connFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                    if (connFile != null)
                    {
                        return connFile.HasChildren;
                    }
                }
                return false;
            }
        }

        public override void OnClick()
        {
            if (_arcCatApp != null)
            {
                GxGisqConnectionFileClass connFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                if (connFile != null && connFile.HasChildren && this.TemplateCommand != null)
                {
                    // Reset places the enumerator before the first child, so the first Next call
                    // returns it. The first child is flagged outside the loop and the loop flags
                    // the rest, ending at the first Next result that is not a GxGisqDatasetClass.
                    IEnumGxObject enumGxObject = connFile.Children;
                    enumGxObject.Reset();

                    GxGisqDatasetClass datasetClass = enumGxObject.Next() as GxGisqDatasetClass;
                    datasetClass.ContextMenuCall = true;

                    while ((datasetClass = enumGxObject.Next() as GxGisqDatasetClass) != null)
                    {
                        datasetClass.ContextMenuCall = true;
                    }
                    // Runs only after every child walked above has its flag set.
                    TemplateCommand.Execute();
                }
            }
        }

        #endregion
    }

    #endregion

    #region DB export commands

    [ComVisible(true)]
    [Guid("F19383BD-8285-49E3-8BBE-ACF5FEC6509A")]
    [ProgId("GISquirrelPlugin.ConnectionFileExportToGeodatabaseCommand")]
    public class ConnectionFileExportToGeodatabaseCommand : ConnectionFileExportCommand
    {
        public ConnectionFileExportToGeodatabaseCommand()
        {
            // Stores an ArcGIS geoprocessing command ProgID, not a braced GUID, in the inherited
            // _templateCmdGuid field; the shapefile variant below differs only in this string.
            _templateCmdGuid = "esriGeoprocessingUI.FeatureClassesToGeodatabaseCmd";
        }
    }

    [ComVisible(true)]
    [Guid("F738BF4E-D767-4D68-B90E-BB482C67480D")]
    [ProgId("GISquirrelPlugin.ConnectionFileExportToShapefileCommand")]
    public class ConnectionFileExportToShapefileCommand : ConnectionFileExportCommand
    {
        public ConnectionFileExportToShapefileCommand()
        {
            _templateCmdGuid = "esriGeoprocessingUI.FeatureClassesToShapefileCmd";
        }
    }

    #endregion
}

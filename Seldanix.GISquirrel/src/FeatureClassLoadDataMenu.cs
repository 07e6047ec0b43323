/*
 * Declares the Load submenu for feature classes, based on the ArcGIS load data menu template,
 * holding one item whose GUID is the Guid attribute of FeatureClassLoadDataCommand.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    #region Catalog context menu abstract classes

    [ComVisible(true)]
    [Guid("FD4A0427-FF4F-4A81-BC41-FAA3CF2B59DA")]
    [ProgId("GISquirrelPlugin.FeatureClassLoadDataMenu")]
    public class FeatureClassLoadDataMenu : GIsquirrelCatalogObjectMenu
    {
        #region Overriden Class Methods

        protected override string TemplateMenuProgId
        {
            get { return "esriGeodatabaseDistributedUI.LoadDataMenu"; }
        }

        #endregion

        #region Constructor

        public FeatureClassLoadDataMenu()
            : base()
        {
            // The caption is set before GetCaptionFromTemplate runs, and the & marks the menu
            // access key.
            _caption = "&Load";
            GetCaptionFromTemplate();

            AddItem(new Guid("0F892D6F-1C64-42FE-97FD-BDF5D30D1DBB"));
        }

        #endregion
    }

    #endregion
}

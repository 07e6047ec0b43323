// Stand-in for the host's ESRI.ArcGIS.SystemUI namespace (ArcObjects is not available here): only the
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

namespace ESRI.ArcGIS.SystemUI
{
    public interface ICommand
    {
        int Bitmap { get; }
        string Caption { get; }
        string Category { get; }
        bool Checked { get; }
        bool Enabled { get; }
        int HelpContextID { get; }
        string HelpFile { get; }
        string Message { get; }
        string Name { get; }
        void OnClick();
        void OnCreate(object hook);
        string Tooltip { get; }
    }

    public interface IItemDef
    {
        bool Group { get; set; }
        string ID { get; set; }
        int SubType { get; set; }
    }

    public interface IMenuDef
    {
        string Caption { get; }
        int ItemCount { get; }
        string Name { get; }
        void GetItemInfo(int pos, IItemDef itemDef);
    }
}

// Stand-in for the host's ESRI.ArcGIS.ArcMapUI namespace (ArcObjects is not available here): only the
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

namespace ESRI.ArcGIS.ArcMapUI
{
    public interface IMxDocument
    {
        IContentsView CurrentContentsView { get; set; }
        IMaps Maps { get; }
        IMap FocusMap { get; set; }
    }

    public interface IMaps
    {
        int Count { get; }
        IMap get_Item(int Index);
    }

    public interface IMxApplication
    {
    }

    public interface IContentsView
    {
        void Refresh(object Item);
        object SelectedItem { get; set; }
    }
}

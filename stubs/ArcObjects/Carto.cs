// Stand-in for the host's ESRI.ArcGIS.Carto namespace (ArcObjects is not available here): only the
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

namespace ESRI.ArcGIS.Carto
{
    public interface ILayer
    {
        string Name { get; set; }
        bool Valid { get; }
        bool Visible { get; set; }
    }

    public interface IFeatureLayer : ILayer
    {
        IFeatureClass FeatureClass { get; set; }
    }

    public interface IGeoFeatureLayer : IFeatureLayer
    {
    }

    public interface IMap
    {
        ISpatialReference SpatialReference { get; set; }
        IEnumLayer get_Layers(UID uid, bool recursive);
    }

    public interface IMapLayers
    {
        void InsertLayer(ILayer Layer, bool autoArrange, int pos);
        void InsertLayerInGroup(IGroupLayer pGroup, ILayer pLayer, bool autoArrange, int pos);
    }

    public interface IEnumLayer
    {
        ILayer Next();
        void Reset();
    }

    public interface IFeatureSelection
    {
        ISelectionSet SelectionSet { get; set; }
    }

    public interface IDataLayer2
    {
        IName DataSourceName { get; set; }
    }

    public interface IActiveView
    {
        void PartialRefresh(esriViewDrawPhase phase, object data, IEnvelope envelope);
    }

    public interface IGroupLayer : ILayer
    {
    }

    public enum esriViewDrawPhase { esriViewGeography = 2 }

    public class FeatureLayer : IGeoFeatureLayer
    {
        public virtual IFeatureClass FeatureClass { get; set; }
        public virtual string Name { get; set; }
        public virtual bool Valid { get; set; }
        public virtual bool Visible { get; set; }
    }

    public class FeatureLayerClass : FeatureLayer
    {
    }

    public class LayerFileClass
    {
        public virtual ILayer Layer { get; set; }
        public virtual void Open(string Filename) { throw new NotImplementedException(); }
    }
}

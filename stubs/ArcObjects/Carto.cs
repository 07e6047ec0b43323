// Stand-in for the host's ESRI.ArcGIS.Carto namespace (ArcObjects is not available here): only the
// types and members the add-in uses. Members no runnable job reaches throw NotImplementedException.
// The layer interfaces carry GUIDs because the add-in filters a map's layers by interface GUID.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Stub;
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
    [Guid("34C20002-4D3C-11D0-92D8-00805F7C28B0")]
    public interface ILayer
    {
        string Name { get; set; }
        bool Valid { get; }
        bool Visible { get; set; }
    }

    [Guid("40A9E885-5533-11D0-98BE-00805F7CED21")]
    public interface IFeatureLayer : ILayer
    {
        IFeatureClass FeatureClass { get; set; }
    }

    [Guid("E156D7E5-22AF-11D3-9F99-00C04F6BC78E")]
    public interface IGeoFeatureLayer : IFeatureLayer
    {
    }

    public interface IMap
    {
        ISpatialReference SpatialReference { get; set; }
        IEnumLayer get_Layers(UID uid, bool recursive);
        int LayerCount { get; }
        ILayer get_Layer(int Index);
        void AddLayer(ILayer Layer);
        void DeleteLayer(ILayer Layer);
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

    [Guid("EDAD6644-1810-11D1-86AE-0000F8751720")]
    public interface IGroupLayer : ILayer
    {
    }

    public enum esriViewDrawPhase { esriViewGeography = 2 }

    public class FeatureLayer : IGeoFeatureLayer, IFeatureSelection, IDataLayer2
    {
        private IName _dataSourceName;
        public virtual IFeatureClass FeatureClass { get; set; }
        public virtual string Name { get; set; }
        public virtual bool Valid { get { return FeatureClass != null; } }
        public virtual bool Visible { get; set; }

        public virtual ISelectionSet SelectionSet { get; set; } = new SelectionSet();

        /// <summary>
        /// The feature class's name; the name set here while the layer has no feature class.
        /// </summary>
        public virtual IName DataSourceName
        {
            get { return FeatureClass is IDataset ? ((IDataset)FeatureClass).FullName : _dataSourceName; }
            set { _dataSourceName = value; }
        }
    }

    public class FeatureLayerClass : FeatureLayer
    {
    }

    public class LayerFileClass
    {
        public virtual ILayer Layer { get; set; }
        public virtual void Open(string Filename) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// The layers of a map, top first; group layers are not kept.
    /// </summary>
    public class MapClass : IMap, IMapLayers, IActiveView
    {
        private readonly List<ILayer> _layers = new List<ILayer>();
        public virtual ISpatialReference SpatialReference { get; set; }
        public virtual int LayerCount { get { return _layers.Count; } }
        public virtual ILayer get_Layer(int Index) { return _layers[Index]; }
        public virtual void AddLayer(ILayer Layer) { _layers.Insert(0, Layer); }
        public virtual void DeleteLayer(ILayer Layer) { _layers.Remove(Layer); }
        public virtual void InsertLayer(ILayer Layer, bool autoArrange, int pos) { _layers.Insert(pos, Layer); }
        public virtual void InsertLayerInGroup(IGroupLayer pGroup, ILayer pLayer, bool autoArrange, int pos) { throw new NotImplementedException(); }

        /// <summary>
        /// The layers implementing the interface whose GUID the UID holds; all layers for no UID.
        /// </summary>
        public virtual IEnumLayer get_Layers(UID uid, bool recursive)
        {
            Guid id = uid == null ? Guid.Empty : new Guid(uid.Value.ToString());
            return new Seq(_layers.Where(l => uid == null || l.GetType().GetInterfaces().Any(i => i.GUID == id)));
        }

        // Nothing is drawn.
        public virtual void PartialRefresh(esriViewDrawPhase phase, object data, IEnvelope envelope) { }
    }
}

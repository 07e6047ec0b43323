// Stand-in for the host's ESRI.ArcGIS.ArcMapUI namespace (ArcObjects is not available here): only the
// types and members the add-in uses. Members no runnable job reaches throw NotImplementedException.
using System;
using System.Collections.Generic;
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

    public delegate void IDocumentEvents_OpenDocumentEventHandler();

    public interface IDocumentEvents_Event
    {
        event IDocumentEvents_OpenDocumentEventHandler OpenDocument;
    }

    public interface IContentsView
    {
        void Refresh(object Item);
        object SelectedItem { get; set; }
    }

    /// <summary>
    /// A map document with one map, the focus map, to begin with.
    /// </summary>
    public class MxDocumentClass : IMxDocument, IDocument, IMaps, IDocumentEvents_Event
    {
        /// <summary>
        /// No document is opened here, so no handler is ever called or kept.
        /// </summary>
        public event IDocumentEvents_OpenDocumentEventHandler OpenDocument { add { } remove { } }

        private readonly List<IMap> _maps = new List<IMap>();
        private IMap _focusMap;

        public MxDocumentClass() { FocusMap = new MapClass(); }

        public virtual IContentsView CurrentContentsView { get; set; } = new ContentsView();
        public virtual IMaps Maps { get { return this; } }
        public virtual ICommandBars CommandBars { get; } = new CommandBars();
        int IMaps.Count { get { return _maps.Count; } }
        IMap IMaps.get_Item(int Index) { return _maps[Index]; }

        /// <summary>
        /// A map set as focus map joins the document's maps.
        /// </summary>
        public virtual IMap FocusMap
        {
            get { return _focusMap; }
            set
            {
                if (!_maps.Contains(value))
                    _maps.Add(value);
                _focusMap = value;
            }
        }
    }

    internal class ContentsView : IContentsView
    {
        public object SelectedItem { get; set; }

        // Nothing is shown.
        public void Refresh(object Item) { }
    }

    internal class CommandBars : ICommandBars
    {
        public ICommandItem Find(object identifier, bool noRecurse, bool noCreate) { throw new NotImplementedException(); }
    }
}

// Stand-in for the host's ESRI.ArcGIS.ADF.BaseClasses namespace (ArcObjects is not available here): only the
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

namespace ESRI.ArcGIS.ADF.BaseClasses
{
    public abstract class BaseCommand : ICommand
    {
        public virtual int Bitmap { get; set; }
        public virtual string Caption { get; set; }
        public virtual string Category { get; set; }
        public virtual bool Checked { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public virtual int HelpContextID { get; set; }
        public virtual string HelpFile { get; set; }
        public virtual string Message { get; set; }
        public virtual string Name { get; set; }
        public virtual string Tooltip { get; set; }
        public abstract void OnClick();
        public abstract void OnCreate(object hook);
    }

    /// <summary>
    /// Items in the order added: a command's GUID in braces or a ProgID, its subtype, and whether a
    /// group begins with it.
    /// </summary>
    public abstract class BaseMenu : IMenuDef
    {
        private readonly List<Tuple<string, int, bool>> _items = new List<Tuple<string, int, bool>>();
        private bool _beginGroup;

        public virtual string Caption { get; set; }
        public virtual string Name { get; set; }
        public virtual int ItemCount { get { return _items.Count; } }

        public virtual void GetItemInfo(int pos, IItemDef itemDef)
        {
            itemDef.ID = _items[pos].Item1;
            itemDef.SubType = _items[pos].Item2;
            itemDef.Group = _items[pos].Item3;
        }

        public virtual void AddItem(Guid itemGuid) { AddItem(itemGuid, 0); }
        public virtual void AddItem(Guid itemGuid, int subType) { Add(itemGuid.ToString("B"), subType); }
        public virtual void AddItem(string itemName) { Add(itemName, 0); }

        /// <summary>
        /// The next item added begins a group.
        /// </summary>
        public virtual void BeginGroup() { _beginGroup = true; }

        private void Add(string id, int subType)
        {
            _items.Add(Tuple.Create(id, subType, _beginGroup));
            _beginGroup = false;
        }
    }
}

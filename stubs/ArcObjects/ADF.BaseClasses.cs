// Stand-in for the host's ESRI.ArcGIS.ADF.BaseClasses namespace (ArcObjects is not available here): only the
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

namespace ESRI.ArcGIS.ADF.BaseClasses
{
    public abstract class BaseCommand : ICommand
    {
        public virtual int Bitmap { get; set; }
        public virtual string Caption { get; set; }
        public virtual string Category { get; set; }
        public virtual bool Checked { get; set; }
        public virtual bool Enabled { get; set; }
        public virtual int HelpContextID { get; set; }
        public virtual string HelpFile { get; set; }
        public virtual string Message { get; set; }
        public virtual string Name { get; set; }
        public virtual string Tooltip { get; set; }
        public abstract void OnClick();
        public abstract void OnCreate(object hook);
    }

    public abstract class BaseMenu : IMenuDef
    {
        public virtual string Caption { get; set; }
        public virtual string Name { get; set; }
        public virtual int ItemCount { get; set; }
        public virtual void GetItemInfo(int pos, IItemDef itemDef) { throw new NotImplementedException(); }
        public virtual void AddItem(Guid itemGuid) { throw new NotImplementedException(); }
        public virtual void AddItem(Guid itemGuid, int subType) { throw new NotImplementedException(); }
        public virtual void AddItem(string itemName) { throw new NotImplementedException(); }
        public virtual void BeginGroup() { throw new NotImplementedException(); }
    }
}

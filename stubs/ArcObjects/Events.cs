// Stand-in for host types the add-in's message window and catalog factory use (ArcObjects is not
// available here): the dockable window definition and the catalog's events.
namespace ESRI.ArcGIS.Framework
{
    public interface IDockableWindowDef
    {
        string Caption { get; }
        int ChildHWND { get; }
        string Name { get; }
        void OnCreate(object hook);
        void OnDestroy();
        object UserData { get; }
    }
}

namespace ESRI.ArcGIS.Catalog
{
    public delegate void IGxCatalogEvents_OnObjectAddedEventHandler(IGxObject @object);
    public delegate void IGxCatalogEvents_OnObjectChangedEventHandler(IGxObject @object);
    public delegate void IGxCatalogEvents_OnObjectDeletedEventHandler(IGxObject @object);
    public delegate void IGxCatalogEvents_OnObjectRefreshedEventHandler(IGxObject @object);
    public delegate void IGxCatalogEvents_OnRefreshAllEventHandler();

    public interface IGxCatalogEvents_Event
    {
        event IGxCatalogEvents_OnObjectAddedEventHandler OnObjectAdded;
        event IGxCatalogEvents_OnObjectChangedEventHandler OnObjectChanged;
        event IGxCatalogEvents_OnObjectDeletedEventHandler OnObjectDeleted;
        event IGxCatalogEvents_OnObjectRefreshedEventHandler OnObjectRefreshed;
        event IGxCatalogEvents_OnRefreshAllEventHandler OnRefreshAll;
    }
}

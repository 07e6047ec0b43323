/*
 * Attaches five static handlers (object added, changed, deleted, refreshed, and refresh all) to
 * the catalog in m_Catalog, and detaches the same five again. Any handler added to one method must
 * also be added to the other.
 */
using ESRI.ArcGIS.Catalog;

namespace Seldanix.GISquirrel
{
    public partial class GxGisqConnectionFileFactory
    {
        /// <summary>
        /// Hooks the catalog's object events to the synchronization handlers.
        /// </summary>
        private static void WireEvents()
        {
            // The explicit cast to the catalog's event interface throws if m_Catalog does not
            // implement it.
            var catalogEvents = (IGxCatalogEvents_Event)m_Catalog;
            catalogEvents.OnObjectAdded += OnObjectAdded;
            catalogEvents.OnObjectChanged += OnObjectChanged;
            catalogEvents.OnObjectDeleted += OnObjectDeleted;
            catalogEvents.OnObjectRefreshed += OnObjectRefreshed;
            catalogEvents.OnRefreshAll += OnRefreshAll;
        }

        private static void UnWireEvents()
        {
            var catalogEvents = (IGxCatalogEvents_Event)m_Catalog;
            catalogEvents.OnObjectAdded -= OnObjectAdded;
            catalogEvents.OnObjectChanged -= OnObjectChanged;
            catalogEvents.OnObjectDeleted -= OnObjectDeleted;
            catalogEvents.OnObjectRefreshed -= OnObjectRefreshed;
            catalogEvents.OnRefreshAll -= OnRefreshAll;
        }
    }
}

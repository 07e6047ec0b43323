using System.Collections.Generic;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The running editing session: the layers being edited, the edit layers that stand in for them
    /// in the map, the edit workspace, and for each edit layer the database id of each copied row.
    /// </summary>
    internal class EditDetails
    {
        private static EditDetails _instance;

        private EditDetails()
        {
            Clear();
        }

        internal static EditDetails Instance
        {
            get { return _instance ?? (_instance = new EditDetails()); }
        }

        internal List<IGeoFeatureLayer> OriginalLayers { get; set; }

        /// <summary>
        /// One per original layer that could be edited, in the same order as OriginalLayers.
        /// </summary>
        internal List<IGeoFeatureLayer> EditLayers { get; private set; }

        /// <summary>
        /// Per edit layer: the edit feature's object id to the id of the row it was copied from.
        /// </summary>
        internal Dictionary<IGeoFeatureLayer, Dictionary<int, int>> OriginalIds { get; private set; }

        internal IWorkspace EditWorkspace { get; set; }

        internal EditorCustomizationFilter CustomizationFilter { get; set; }

        internal void Clear()
        {
            OriginalLayers = new List<IGeoFeatureLayer>();
            EditLayers = new List<IGeoFeatureLayer>();
            OriginalIds = new Dictionary<IGeoFeatureLayer, Dictionary<int, int>>();
            EditWorkspace = null;
            CustomizationFilter = null;
        }
    }
}

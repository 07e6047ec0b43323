/*
 * Names three layer kinds: GISquirrel, EditableGISquirrel and All.
 */
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    public enum LayerType
    {
        GISquirrel,
        EditableGISquirrel,
        All
    }
}

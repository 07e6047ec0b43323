using System;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    internal static class EditingUtilities
    {
        /// <summary>
        /// True when an edge of the new extent lies at least minChangeFraction of the old extent's
        /// width (or height) away from the old edge.
        /// </summary>
        internal static bool ExtentsChanged(IEnvelope oldExtent, IEnvelope newExtent, float minChangeFraction)
        {
            if (oldExtent == null || newExtent == null || oldExtent.IsEmpty || newExtent.IsEmpty)
                return oldExtent != newExtent;
            double width = oldExtent.XMax - oldExtent.XMin, height = oldExtent.YMax - oldExtent.YMin;
            double dx = Math.Max(Math.Abs(newExtent.XMin - oldExtent.XMin), Math.Abs(newExtent.XMax - oldExtent.XMax));
            double dy = Math.Max(Math.Abs(newExtent.YMin - oldExtent.YMin), Math.Abs(newExtent.YMax - oldExtent.YMax));
            return (width > 0 ? dx / width : dx) >= minChangeFraction || (height > 0 ? dy / height : dy) >= minChangeFraction;
        }

        /// <summary>
        /// Simplifies a geometry the host does not find simple, in place, and returns it.
        /// </summary>
        internal static IGeometry RepairGeometry(IGeometry geometry)
        {
            var topoOp = geometry as ITopologicalOperator2;
            if (topoOp != null && !geometry.IsEmpty)
            {
                topoOp.IsKnownSimple = false;
                if (!topoOp.IsSimple)
                    topoOp.Simplify();
            }
            return geometry;
        }
    }
}

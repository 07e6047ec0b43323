// TEMPORARY compile placeholder: owner deletes this file when the real types exist. Never ships.
using System; using ESRI.ArcGIS.Geometry; using ESRI.ArcGIS.Carto;
namespace Seldanix.GISquirrel {
public class GISquirrelExtension {}
internal static class ArcObjectsUtilitiesClass { internal static ESRI.ArcGIS.Geometry.ISpatialReference CreateSpatialReference(int i) => null; }
}

using System.Security.Cryptography;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// WindowType enum is to determine what sort of editing window we are dealing with in a few events.
    /// </summary>
    internal enum WindowType
    { 
        /// <summary>
        /// Selects which editing window raised an event, so handlers can branch on new, edit or
        /// import.
        /// </summary>
        NewFeatureClass,
        EditFeatureClass,
        ImportLayer
    }
}

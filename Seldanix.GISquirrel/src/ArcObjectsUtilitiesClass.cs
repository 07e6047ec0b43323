using System;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Helpers over the host's objects: the wait cursor, the map and its layers, spatial
    /// references, date defaults and the host's version.
    /// </summary>
    internal static class ArcObjectsUtilitiesClass
    {
        internal static void ShowWaitCursor()
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
        }

        internal static void ShowDefaultCursor()
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// The focus map of the application's document; null without a map document.
        /// </summary>
        internal static IMap Map(IApplication app)
        {
            var doc = app == null ? null : app.Document as IMxDocument;
            return doc == null ? null : doc.FocusMap;
        }

        /// <summary>
        /// All layers of the map (the focus map when none is given), group layers searched too.
        /// </summary>
        internal static IEnumLayer GetAllMapLayers(IApplication app, IMap map)
        {
            map = map ?? Map(app);
            return map == null ? null : map.get_Layers(null, true);
        }

        internal static int CountGeoFeatureLayers(IApplication app)
        {
            int count = 0;
            IEnumLayer layers = GetAllMapLayers(app, null);
            if (layers != null)
                for (ILayer layer = layers.Next(); layer != null; layer = layers.Next())
                    if (layer is IGeoFeatureLayer)
                        count++;
            return count;
        }

        internal static int CountGISquirrelLayers(IApplication app)
        {
            return GISquirrelUtilities.GetGISquirrelLayers(Map(app)).Count;
        }

        /// <summary>
        /// The spatial reference of a factory code; an unknown coordinate system for 0 or a code
        /// the host does not know.
        /// </summary>
        internal static ISpatialReference CreateSpatialReference(int factoryCode)
        {
            if (factoryCode > 0)
            {
                try
                {
                    return new SpatialReferenceEnvironmentClass().CreateSpatialReference(factoryCode);
                }
                catch (ArgumentException)
                {
                }
            }
            return new UnknownCoordinateSystemClass();
        }

        /// <summary>
        /// A date field's default as the host keeps it: an OLE automation date.
        /// </summary>
        internal static object DotNetDateTimeToEsriDateTimeDefault(DateTime dateTime)
        {
            return dateTime.ToOADate();
        }

        internal static DateTime EsriDateTimeDefaultToDotNetDateTime(object defaultValue)
        {
            if (defaultValue is DateTime)
                return (DateTime)defaultValue;
            if (defaultValue is double)
                return DateTime.FromOADate((double)defaultValue);
            return DateTime.Parse(defaultValue.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The host's major version, with major.minor as the platform name.
        /// </summary>
        internal static int GetArcGisVersion(out string platform)
        {
            Version version = typeof(IApplication).Assembly.GetName().Version;
            platform = string.Format("{0}.{1}", version.Major, version.Minor);
            return version.Major;
        }
    }
}

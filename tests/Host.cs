/*
 * Sets up an ArcMap application object with the add-in extension started and registered in it, and
 * offers the focus map for adding feature layers. The editing tests build one Host each, add
 * layers to its map, and then drive the extension directly.
 */
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel.Tests
{
    /// <summary>
    /// The host's part: an application that has started the extension, and map layers.
    /// </summary>
    internal class Host
    {
        /// <summary>
        /// Created with the Host and kept for its lifetime.
        /// </summary>
        internal readonly ApplicationClass Application = new ApplicationClass();
        internal readonly GISquirrelExtension Extension = new GISquirrelExtension();

        /// <summary>
        /// Startup receives the application as its initialization data, boxed into an object passed
        /// by ref. Only after that is the extension added to the application's extensions.
        /// </summary>
        internal Host()
        {
            object initializationData = Application;
            Extension.Startup(ref initializationData);
            Application.Extensions.Add(Extension);
        }

        internal IMap Map
        {
            // The active map of the application's document, read on every access.
            get { return ((IMxDocument)Application.Document).FocusMap; }
        }

        internal IGeoFeatureLayer AddLayer(IFeatureClass featureClass, string name)
        {
            // Wraps the feature class in a new feature layer under the given name, which the tests
            // later use to pick the layer for editing.
            IGeoFeatureLayer layer = new FeatureLayerClass();
            layer.FeatureClass = featureClass;
            layer.Name = name;
            Map.AddLayer(layer);
            return layer;
        }
    }
}

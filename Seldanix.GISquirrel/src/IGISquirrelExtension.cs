using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The fixed GUID and dual interface expose this to COM callers; changing the GUID or a DispId
    /// breaks clients bound to the old values.
    /// </summary>
    [Guid("C35B78CC-CD4C-4CD1-A2D1-D47DA39E6727"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IGISquirrelExtension
    {
        /// <summary>
        /// Allow user to start editing with GISquirrel for features within an existing geodatabase.  
        /// </summary>
        /// <param name="groupName">Select a "group" or linked feature classes within the connected geodatabase.  The feature classes usually have a common accessor.</param>
        /// <param name="databaseName">Load all feature classes attached to this database.  If blank, load all feature classes based on current connection.</param>
        /// <param name="editLayers">Out parameter. A dictionary of the original data frame layers match with their respective feature cursors</param>
        /// <param name="allFeatures">Flag to select all features in the list.  If this boolean is not set, then GISquirrel checks to see if there are features already selected in ArcGIS and uses those instead.</param>
        /// <param name="errorMessages">Out parameter. Error messages from GISquirrel editing engine.</param>
        /// <returns>True for successful start of editing.</returns>
        [DispId(1)]
        bool StartEditing(string groupName, string databaseName, 
                        ref Dictionary<IGeoFeatureLayer, IGeoFeatureLayer> editLayers,
                        ref string[] errorMessages, bool allFeatures = false);

        /// <summary>
        /// Allow user to start editing with GISquirrel for features within an existing geodatabase.  
        /// </summary>
        /// <param name="layerName">Select a single layer to edit.  Loads all of these rows.  If blank, load all feature classes based on current connection.</param>
        /// <param name="editLayers">Out parameter. A dictionary of the original data frame layers match with their respective feature cursors</param>
        /// <param name="allFeatures">Flag to select all features in the list.  If this boolean is not set, then GISquirrel checks to see if there are features already selected in ArcGIS and uses those instead.</param>
        /// <param name="errorMessages">Out parameter. Error messages from GISquirrel editing engine.</param>
        /// <returns>True for successful start of editing.</returns>
        [DispId(2)]
        bool StartEditing(string layerName,
                        ref Dictionary<IGeoFeatureLayer, IGeoFeatureLayer> editLayers,
                        ref string[] errorMessages, bool allFeatures = false);

        /// <summary>
        /// Process Hidden method.  Use this with caution as it does not set up the isHiddenLayer environment variable on load hook.
        /// </summary>
        /// <param name="groupName">Select a "group" or linked feature classes within the connected geodatabase.  The feature classes usually have a common accessor.</param>
        /// <param name="databaseName">Load all feature classes attached to this database.  If blank, load all feature classes based on current connection.</param>
        /// <param name="originalLayers">Out parameter.  An array of original map layers.</param>
        /// <param name="editLayers">Out parameter. A dictionary of the original data frame layers match with their respective feature cursors</param>
        /// <param name="allFeatures">Flag to select all features in the list.  If this boolean is not set, then GISquirrel checks to see if there are features already selected in ArcGIS and uses those instead. </param>
        /// <param name="errorMessages">Out parameter. Error messages from GISquirrel editing engine.</param>
        /// <returns>True for successful start of editing.</returns>
        [DispId(3)]
        bool StartEditingLayerGroup(string groupName, string databaseName,
                          ref IGeoFeatureLayer[] originalLayers,
                          ref IGeoFeatureLayer[] editLayers,
                          ref string[] errorMessages, bool allFeatures = false);

        /// <summary>
        /// Process Hidden method.  Use this with caution as it does not set up the isHiddenLayer environment variable on load hook.
        /// </summary>
        /// <param name="layerName">Select a single layer to edit.  Loads all of these rows.  If blank, load all feature classes based on current connection.</param>
        /// <param name="originalLayers">Out parameter.  An array of original map layers.</param>
        /// <param name="editLayers">Out parameter. A dictionary of the original data frame layers match with their respective feature cursors</param>
        /// <param name="allFeatures">Flag to select all features in the list.  If this boolean is not set, then GISquirrel checks to see if there are features already selected in ArcGIS and uses those instead.</param>
        /// <param name="errorMessages">Out parameter. Error messages from GISquirrel editing engine.</param> 
        /// <returns>True for successful start of editing.</returns>
        [DispId(4)]
        bool StartEditingLayer(string layerName,
                          ref IGeoFeatureLayer[] originalLayers,
                          ref IGeoFeatureLayer[] editLayers,
                          ref string[] errorMessages, bool allFeatures = false);

        /// <summary>
        /// Cleanup method.  Call this if StartEditing fails after an initial layer was put into an edit session.  Windows will be left open if not removed.
        /// </summary>
        /// <param name="save">Boolean value to either save or discard edits.  Use this to close windows.</param>
        /// <param name="errorMessages">Out parameter. Messages from GISquirrel</param>
        /// <returns>True for success.</returns>
        [DispId(5)]
        bool StopEditing(bool save, ref string[] errorMessages);

        /// <summary>
        /// Allow GISquirrel to import a feature class from the actively loaded map.  Not tested completely, use at own risk.
        /// </summary>
        /// <param name="layerName">Name of the layer within the actively loaded map.</param>
        /// <param name="connectionFile">SDE Connection file to the target database/schema where the new feature class will ultimately reside.</param>
        /// <param name="newTableSchema">The name of the schema.  Do not include the database.</param>
        /// <param name="newTableName">The name of the table without any prefixes or accessors.</param>
        /// <param name="newFeatureClassName">The name of the feature class.  For MSSQL this is just the table name, but for PostGIS it is in the format of schema.table</param>
        /// <param name="editingGroup">The "accessor" or linked string to be used for future Esri consumption.  The same values as the "Edit Group" field in the GISquirrel edit form.</param>
        /// <param name="geometryColumnName">The name of the geometry column for the new feature class.  For PostGIS, this is geom for MSSQL, Shape for example.</param>
        /// <param name="idColumnName">The name of the id column for the new feture class.  Typically OID, but could be something else.</param>
        /// <param name="outputSrid">The EPSG SRID number that the resulting feature class should be in</param>
        /// <param name="errorMessages">Out paremeter.  Error messages from the import process.</param>
        /// <param name="allFeatures">Flag to select all features in the list.  If this boolean is not set, then GISquirrel checks to see if there are features already selected in ArcGIS and uses those instead.</param>
        /// <returns>True for successful import.</returns>
        [DispId(6)]
        bool ImportLayerFromMap(string layerName, string connectionFile,
                string newTableSchema, string newTableName, string newFeatureClassName,
                string editingGroup, string geometryColumnName, string idColumnName,
                int outputSrid, ref string[] errorMessages, bool allFeatures = false,
                bool showProgress = true);

        /// <summary>
        /// Adds a feature class from the connection file to the map under layerName; returns true
        /// on success.
        /// </summary>
        [DispId(7)]
        bool AddLayerToMap(string connectionFile, string featureClassName, string layerName);



    }
}

/*
 * Exposes a database described by a connection file to ArcGIS through its plug-in workspace
 * interfaces. The constructor builds one ConnectionFile from the workspace string, and every
 * dataset handed out shares that object. Listing dataset names and saving metadata each create a
 * database object through DbFactory, open a connection, do their work and close it again. The
 * capability properties return fixed answers: metadata can be edited, indexes can't be added or
 * deleted, and the workspace is not read-only.
 */
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;

namespace Seldanix.GISquirrel
{
    internal class GISquirrelWorkspace : IPlugInWorkspaceHelper, IPlugInWorkspaceHelper2, IPlugInMetadata
    {
        ConnectionFile _connectionFile;

        public GISquirrelWorkspace(string workspace, bool allowEmpty = false)
        {
            _connectionFile = new ConnectionFile(workspace, allowEmpty);
        }
        public bool OIDIsRecordNumber
        {
            get { return false; }
        }
        public IPlugInDatasetHelper OpenDataset(string localName)
        {
            try
            {
                if (_connectionFile == null) return null;
                return new GISquirrelDataset(_connectionFile, localName);
            }
            catch
            {
                throw;
            }
        }
        public bool RowCountIsCalculated
        {
            get { return false; }
        }
        public IArray get_DatasetNames(esriDatasetType DatasetType)
        {
            // Declared outside the try so the catch block can close a connection that was already
            // opened when a later step throws.
            DbBaseClass db = null;
            try
            {
                if (_connectionFile == null) return null;
                IArray res;
                switch (DatasetType)
                {
                    // Any and Table share one path; every other dataset type leaves the switch and
                    // reaches the null return at the end.
                    case esriDatasetType.esriDTAny:
                    case esriDatasetType.esriDTTable:
                        //create db
                        db = DbFactory.CreateDb(_connectionFile);

                        //open connection to db
                        db.OpenConnection();

                        //create metadata table
                        db.CreateMetadataTableOgc(true);

                        res = new ArrayClass();

                        foreach (var item in db.DatasetNames())
                        {
                            // Each name becomes a dataset helper that shares this workspace's
                            // connection file.
                            res.Add(new GISquirrelDataset(_connectionFile, item));
                        }

                        //close db connection
                        db.CloseConnection();

                        //return dataset array
                        return res;
                }
            }
            catch
            {
                // db is still null if CreateDb itself threw, so there is nothing to close.
                if (db != null)
                    db.CloseConnection();
                throw;
            }
            return null;
        }
        public INativeType get_NativeType(esriDatasetType DatasetType, string localName)
        {
            return null;
        }
        public bool CanEditMetadata
        {
            get
            {
                return true;
            }
        }
        public void set_Metadata(string localName, IPropertySet Metadata)
        {
            IXmlPropertySet2 xmlMetadata = null;
            // Used here only for its UnqualifiedName, which is the key the metadata is stored
            // under.
            var fc = new DbFeatureClass(_connectionFile, localName);
            // This cast throws InvalidCastException if the property set does not implement
            // IXmlPropertySet2.
            xmlMetadata = (IXmlPropertySet2)Metadata;
            xmlMetadata.GetXml(string.Empty);
            var db = DbFactory.CreateDb(_connectionFile);
            db.OpenConnection();
            try
            {
                db.SetMetadata(fc.UnqualifiedName, xmlMetadata.GetXml(string.Empty));
            }
            finally
            {
                // Runs even when SetMetadata fails, so the connection opened above is always
                // released.
                db.CloseConnection();
            }
        }
        public bool CanAddIndex
        {
            get { return false; }
        }
        public bool CanDeleteIndex
        {
            get { return false; }
        }
        public bool IsReadOnly
        {
            get { return false; }
        }
    }
}

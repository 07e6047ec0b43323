using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geometry;
using Microsoft.Win32;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Lists the map's feature layers for import into one connection; the listener imports the
    /// datasets marked for import.
    /// </summary>
    [ComVisible(false)]
    public class BulkImportViewModel : ViewModelBase
    {
        internal delegate void CloseBulkImportWindowEventHandler(List<ImportDataset> importLayers);
        internal event CloseBulkImportWindowEventHandler CloseBulkImportWindowEvent;

        /// <summary>
        /// The connection imported into. It is shared with ImportDataset, which reads it when its
        /// feature class is first asked for, so the last view model built sets it.
        /// </summary>
        private static ConnectionFile _connectionFile;

        /// <summary>
        /// connFile may be null; the last used connection file is then taken, if it exists.
        /// </summary>
        public BulkImportViewModel(IApplication application, string connFile)
        {
            string file = !string.IsNullOrEmpty(connFile) ? connFile : Settings.Default.LastUsedConnectionFile;
            _connectionFile = File.Exists(file) ? new ConnectionFile(file, false) : null;
            ImportDatasets = GISquirrelUtilities.GetAllLayers().Select(l => new ImportDataset(l as FeatureLayer)).ToList();
        }

        public override string WindowTitle
        {
            get { return "Bulk Import"; }
        }

        public List<ImportDataset> ImportDatasets { get; private set; }

        public string Database
        {
            get { return _connectionFile?.File; }
        }

        public ICommand OpenDatabaseCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    var dialog = new OpenFileDialog();
                    dialog.DefaultExt = string.Format(".{0}", Resources.FileExtension);
                    dialog.Filter = string.Format("Connection files (*.{0})|*.{0}", Resources.FileExtension);
                    if (_connectionFile != null)
                        dialog.InitialDirectory = Path.GetDirectoryName(_connectionFile.File);
                    if (dialog.ShowDialog().GetValueOrDefault())
                    {
                        _connectionFile = new ConnectionFile(dialog.FileName, false);
                        OnPropertyChanged(nameof(Database));
                    }
                });
            }
        }

        public ICommand OkCommand
        {
            get
            {
                return new RelayCommand(param => CloseBulkImportWindowEvent?.Invoke(ImportDatasets.Where(d => d.Import).ToList()),
                    param => _connectionFile != null && ImportDatasets.Any(d => d.Import));
            }
        }

        public ICommand CancelCommand
        {
            get { return new RelayCommand(param => CloseBulkImportWindowEvent?.Invoke(null)); }
        }

        /// <summary>
        /// A layer to import, with the feature class it becomes in the view model's connection.
        /// </summary>
        [ComVisible(false)]
        public class ImportDataset
        {
            private DbFeatureClass _featureClass;

            public ImportDataset(FeatureLayer layer)
            {
                Layer = layer;
                AddToMap = GISquirrelExtension.Application is IMxApplication;
                ImportMethod = ImportMethodEnum.AllFeatures;
            }

            public IGeoFeatureLayer Layer { get; private set; }

            public string LayerName
            {
                get { return Layer.Name; }
            }

            public bool Import { get; set; }

            public bool AddToMap { get; set; }

            public ImportMethodEnum ImportMethod { get; set; }

            /// <summary>
            /// Named after the layer, or after its source table for a GISquirrel layer, in the
            /// connection's default schema, with the layer's shape type and spatial reference.
            /// </summary>
            public DbFeatureClass FeatureClass
            {
                get
                {
                    if (_featureClass == null)
                    {
                        var dbFClass = new DbFeatureClass(_connectionFile);
                        DbBaseClass db = dbFClass.Db;
                        string dataSource = Layer.Name, name = Layer.Name;
                        if (GISquirrelUtilities.IsGISquirrelLayer(Layer))
                        {
                            var sourceFClass = new DbFeatureClass(Layer);
                            dataSource = sourceFClass.DataSource;
                            name = sourceFClass.UnqualifiedName;
                        }
                        dbFClass.DataSourceSchema = dbFClass.UserDefaultSchema;
                        dbFClass.DataSource = db.FormatTableName(dataSource, true);
                        dbFClass.Name = name;
                        dbFClass.IdColumn = Settings.Default.IdColumnNameDefaultToDb
                            ? GISquirrelUtilities.MakeUnique(db.IdColumnName, Layer.FeatureClass.Fields, ColumnTypes.Oid)
                            : db.FormatColumnName(Layer.FeatureClass.OIDFieldName, true);
                        dbFClass.GeometryColumn = db.GeometryColumnName;
                        dbFClass.GeometryType = Layer.FeatureClass.ShapeType;
                        ISpatialReference spatialReference = ((ESRI.ArcGIS.Geodatabase.IGeoDataset)Layer.FeatureClass).SpatialReference;
                        dbFClass.SpatialReference = ArcObjectsUtilitiesClass.CreateSpatialReference(spatialReference != null ? spatialReference.FactoryCode : 0);
                        _featureClass = dbFClass;
                    }
                    return _featureClass;
                }
            }
        }
    }
}

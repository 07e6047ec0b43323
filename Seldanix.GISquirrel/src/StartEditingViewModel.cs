using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Offers the map's layers of the given kind for editing: the chosen layer or editing group,
    /// with all its records or only the selected ones.
    /// </summary>
    [ComVisible(false)]
    public class StartEditingViewModel : ViewModelBase
    {
        internal delegate void CloseSelectLayerWindowEventEventHandler(List<IGeoFeatureLayer> geoFeatureLayers, bool editSelected);
        internal event CloseSelectLayerWindowEventEventHandler CloseSelectLayerWindowEvent;

        /// <summary>
        /// Problems found while the layers were collected, one message per rejected layer.
        /// </summary>
        internal List<string> ErrorList = new List<string>();

        public StartEditingViewModel(IApplication application, LayerType layerType)
        {
            switch (layerType)
            {
                case LayerType.GISquirrel:
                    Layers = GISquirrelUtilities.GetGISquirrelLayers(ArcObjectsUtilitiesClass.Map(application));
                    break;
                case LayerType.EditableGISquirrel:
                    Layers = GISquirrelUtilities.GetEditableGISquirrelLayers(ref ErrorList);
                    break;
                default:
                    Layers = GISquirrelUtilities.GetAllLayers();
                    break;
            }
            EditLayerConverter.Layers = Layers;
        }

        public override string WindowTitle
        {
            get { return "Start Editing"; }
        }

        public List<IGeoFeatureLayer> Layers { get; private set; }

        /// <summary>
        /// The layers the chosen label stands for, set through EditLayerConverter.
        /// </summary>
        public List<IGeoFeatureLayer> SelectedLayers { get; set; }

        /// <summary>
        /// True edits only the selected records of each layer; false edits all records.
        /// </summary>
        public bool EditSelected { get; set; }

        public ICommand OkCommand
        {
            get
            {
                return new RelayCommand(param =>
                    CloseSelectLayerWindowEvent?.Invoke(SelectedLayers, EditSelected),
                    param => SelectedLayers != null);
            }
        }

        public ICommand CancelCommand
        {
            get { return new RelayCommand(param => CloseSelectLayerWindowEvent?.Invoke(null, false)); }
        }
    }
}

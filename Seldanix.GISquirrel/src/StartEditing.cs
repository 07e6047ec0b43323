/*
 * Starts a GISquirrel editing session on layers chosen in a modal dialog. Enabled checks that
 * editable layers exist and that no session is open. ShowSelectLayerWindow builds the view model,
 * which gathers the candidate layers and any errors, and may warn or ask before showing the
 * dialog. The close event goes to CloseSelectLayerWindow, which hands the chosen layers to
 * GISquirrelExtension.StartEditingLayers.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using System.Windows.Interop;
using System.Windows;
using System.Collections.Generic;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.Carto;
using System.Linq;

namespace Seldanix.GISquirrel
{
  [ComVisible(true)]
  [Guid("5A53C545-43BA-4B45-A9AE-8998E9A99526")]
  public class StartEditing : CommandBaseClass
  {
    private StartEditingWindow _selectLayerWindow;
    private StartEditingViewModel _selectLayerWindowViewModel;

    public override void OnClick()
    {
      try
      {
        if (_app != null)
          ShowSelectLayerWindow();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    public override string Message
    {
      get
      {
        return "Start Editing";
      }
    }

    public override string Caption
    {
      get { return "St&art Editing"; }
    }

    public override bool Enabled
    {
      get
      {
        bool enabled = false;
        EditDetails editDetails = EditDetails.Instance;
        if (_app != null)
        {
          // Requires at least one GISquirrel layer on the map, an empty EditLayers list in
          // EditDetails and an unexpired evaluation; with no application it stays false.
          if (ArcObjectsUtilitiesClass.CountGISquirrelLayers(_app) > 0 && editDetails.EditLayers.Count == 0)
          {
            enabled = (!Licence.Instance.EvaluationTimeElapsed);
          }
          else
          {
            enabled = false;
          }
        }
        return enabled;
      }
    }

    private void ShowSelectLayerWindow()
    {
      if (_app != null)
      {
        try
        {
          _selectLayerWindow = new StartEditingWindow();
          _selectLayerWindowViewModel = new StartEditingViewModel(_app, LayerType.EditableGISquirrel);


          _selectLayerWindowViewModel.CloseSelectLayerWindowEvent += 
            new StartEditingViewModel.CloseSelectLayerWindowEventEventHandler(CloseSelectLayerWindow);

          _selectLayerWindow.DataContext = _selectLayerWindowViewModel;

          WindowInteropHelper wih = new WindowInteropHelper(_selectLayerWindow);
          wih.Owner = new IntPtr(_app.hWnd);

          // The layer list and the errors are read from the view model after it is constructed and
          // before the dialog is shown.
          List<IGeoFeatureLayer> geoFeatureLayers = new List<IGeoFeatureLayer>(_selectLayerWindowViewModel.Layers);
          List<string> errorList = _selectLayerWindowViewModel.ErrorList;
          if (errorList.Count > 0)
          {
            var message = string.Join(Environment.NewLine, errorList.ToArray());
            // With errors and no layers, the warning is shown and the dialog still opens; with
            // exactly one layer, the user is asked. With two or more layers no case matches, so
            // the errors are not shown and the dialog opens directly.
            switch (geoFeatureLayers.Count)
            {
              case 0:
                MessageBox.Show("There are no editable layers.\n" + message, Seldanix.GISquirrel.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                break;
              case 1:
                // The prompt uses the name of the only editable layer; No leaves editing
                // unstarted, as the dialog, already bound to the layers, would still offer it.
                if (MessageBox.Show(message + String.Format("\n{0} is the only editable layer. Do you want to edit layer {0}?", geoFeatureLayers[0].Name), Seldanix.GISquirrel.Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                  return;
                break;
            }
          }
          _selectLayerWindow.ShowDialog();
        }
        catch (Exception ex)
        {
          MessageBox.Show(ex.Message);
        }
      }
    }

    private void CloseSelectLayerWindow(List<IGeoFeatureLayer> geoFeatureLayers, bool editSelectedRecords)
    {
      _selectLayerWindowViewModel.CloseSelectLayerWindowEvent -= 
        new StartEditingViewModel.CloseSelectLayerWindowEventEventHandler(CloseSelectLayerWindow);

      _selectLayerWindow.Close();

      // A null list from the view model leaves editing unstarted.
      if (geoFeatureLayers != null)
      {
        GISquirrelExtension.EditDetailsInstance.OriginalLayers = geoFeatureLayers;
        // ApiCall is cleared before starting, so a later stop through EditorCustomizationFilter
        // passes true as its last argument, as the Stop Editing command does.
        GISquirrelExtension.ApiCall = false;
        List<string> errorList = new List<string>();
        // Errors collected by StartEditingLayers land in this local list and are not read here.
        GISquirrelExtension.StartEditingLayers(editSelectedRecords, ref errorList, true);
      }
    }
  }
}

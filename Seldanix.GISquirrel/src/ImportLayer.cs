/*
 * Imports one map layer into a database feature class in two stages. First a modal dialog lets the
 * user set up the target feature class. Its close event hands the result to
 * CloseFeatureClassWindow, which closes the dialog and calls ImportOneLayer if a target with a
 * connection came back. ImportOneLayer opens a non-modal window and runs the import through an
 * ImportViewModel, whose own close event later closes that window.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using System.Windows.Interop;
using System.Windows;
using ESRI.ArcGIS.Carto;

namespace Seldanix.GISquirrel
{
  [ComVisible(true)]
  [Guid("CCFD2417-B519-4212-BEE7-FA7C30DAA8F0")]
  [ProgId("GISquirrelPlugin.ImportLayer")]
  public class ImportLayer : CommandBaseClass
  {
    private FeatureClassImportWindow _featureClassImportWindow;
    private FeatureClassEditViewModel _featureClassViewModel;

    private ImportWindow _importWindow;
    private ImportViewModel _importViewModel;

    public override string Message
    {
      get
      {
        if (!Enabled)
          return "Import Layer (command is enabled when a valid layer is present on the map)";
        else
          return "Import Layer";
      }
    }

    public override string Caption
    {
      get { return "&Import Layer"; }
    }


    public override bool Enabled
    {
      get
      {
        bool enabled = false;
        // Enabled only when the map has at least one geo feature layer and the evaluation time has
        // not elapsed; Message reports the missing-layer case from the same check.
        if(ArcObjectsUtilitiesClass.CountGeoFeatureLayers(_app) > 0)
          enabled = (!Licence.Instance.EvaluationTimeElapsed);
        else
          enabled = false;
        return enabled;
      }
    }

    public override void OnClick()
    {
      ShowFeatureClassWindow();
    }

    private void ShowFeatureClassWindow()
    {
      if (_app != null)
      {
        try
        {
          ArcObjectsUtilitiesClass.ShowWaitCursor();
          _featureClassImportWindow = new FeatureClassImportWindow();
          _featureClassViewModel = new FeatureClassEditViewModel(_app, WindowType.ImportLayer, null);

          _featureClassViewModel.CloseFeatureClassWindowEvent += 
            new FeatureClassEditViewModel.CloseFeatureClassWindowEventEventHandler(CloseFeatureClassWindow);

          _featureClassImportWindow.DataContext = _featureClassViewModel;

          WindowInteropHelper wih = new WindowInteropHelper(_featureClassImportWindow);
          wih.Owner = new IntPtr(_app.hWnd);

          _featureClassImportWindow.ShowDialog();
        }
        catch(Exception ex)
        {
          MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName,
            MessageBoxButton.OK, MessageBoxImage.Hand);
        }
      }
    }

    private void CloseFeatureClassWindow(DbFeatureClass dbFClass, string originalFeatureClassName, IGeoFeatureLayer geoFeatureLayer,
      bool addLayerToMap, ImportMethodEnum importMethod)
    {
      _featureClassViewModel.CloseFeatureClassWindowEvent -= 
        new FeatureClassEditViewModel.CloseFeatureClassWindowEventEventHandler(CloseFeatureClassWindow);

      _featureClassImportWindow.Close();

      // A null feature class, or one without a connection file, skips the import, so the dialog
      // simply closes with nothing imported.
      if(dbFClass != null && dbFClass.ConnectionFile != null)
        ImportOneLayer(_app, dbFClass, geoFeatureLayer, addLayerToMap, importMethod);
      // The fields are cleared so that the next click builds a fresh dialog and view model.
      _featureClassImportWindow.DataContext = null;
      _featureClassImportWindow = null;
      _featureClassViewModel = null;
    }

    private void ImportOneLayer(IApplication application, DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer,
      bool addLayerToMap, ImportMethodEnum importMethod)
    {
      try
      {
        _importWindow = new ImportWindow();
        _importViewModel = new ImportViewModel(_app, dbFClass, geoFeatureLayer, addLayerToMap);

        _importViewModel.CloseImportWindowEvent += 
          new ImportViewModel.CloseImportWindowEventEventHandler(CloseImportWindow);

        _importWindow.DataContext = _importViewModel;

        WindowInteropHelper wih = new WindowInteropHelper(_importWindow);
        wih.Owner = new IntPtr(_app.hWnd);

        // Show, unlike ShowDialog, does not wait for the window, so ImportLayer runs right after
        // the window appears. Here the fifth argument is false, whereas the bulk import passes
        // true.
        _importWindow.Show();

        _importViewModel.ImportLayer(application, dbFClass, geoFeatureLayer, addLayerToMap, importMethod, false, true);

      }
      catch
      {
        throw;
      }
    }

    /// <summary>
    /// The handler is detached before closing, so a later raise of the same event from this view
    /// model does not call Close on the window again.
    /// </summary>
    private void CloseImportWindow()
    {
      _importViewModel.CloseImportWindowEvent -= 
        new ImportViewModel.CloseImportWindowEventEventHandler(CloseImportWindow);

      _importWindow.Close();
    }
  }
}

/*
 * Lets the user pick several datasets in a modal Bulk Import dialog, then imports them one after
 * another into the database. The dialog's view model raises its close event with the chosen
 * datasets. CloseBulkImportWindow detaches itself and closes the dialog. It then drives a single
 * ImportViewModel through each dataset and collects every error into one list, which is reported
 * once at the end.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using System.Windows.Interop;
using System.Windows;
using System.Linq;

namespace Seldanix.GISquirrel
{
  [ComVisible(true)]
  [Guid("93CA79C6-D1EF-4078-AC6B-DA0E7C1EF6CE")]
  [ProgId("GISquirrelPlugin.BulkImport")]
  public class BulkImport : CommandBaseClass
  {
    private BulkImportWindow _bulkImportWindow;
    private BulkImportViewModel _bulkImportViewModel;

    private ImportViewModel _importViewModel;

    public override void OnClick()
    {
      ShowBulkImportWindow();
    }

    public override string Message
    {
      get
      {
        if (!Enabled)
          return "Bulk Import (a licence is required for this command to be enabled)";
        else
          return "Bulk Import";
      }
    }

    public override string Caption
    {
      get { return "&Bulk Import"; }
    }
    
    public override bool Enabled
    {
      get
      {
        // Enabled only while the licence has at least one seat; Message switches its text on the
        // same check.
        return (Licence.Instance.Seats > 0);
      }
    }

    private void ShowBulkImportWindow()
    {
      if (_app != null)
      {
        try
        {
          ArcObjectsUtilitiesClass.ShowWaitCursor();
          _bulkImportWindow = new BulkImportWindow();
          _bulkImportViewModel = new BulkImportViewModel(_app, null);


          _bulkImportViewModel.CloseBulkImportWindowEvent += 
            new BulkImportViewModel.CloseBulkImportWindowEventHandler(CloseBulkImportWindow);

          _bulkImportWindow.DataContext = _bulkImportViewModel;

          WindowInteropHelper wih = new WindowInteropHelper(_bulkImportWindow);
          wih.Owner = new IntPtr(_app.hWnd);

          _bulkImportWindow.ShowDialog();

        }
        catch(Exception ex)
        {
          // Exceptions whose Source is PresentationFramework are swallowed without a message; all
          // others are shown with a stop icon.
          if(ex.Source != "PresentationFramework")
            MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName, 
              MessageBoxButton.OK, MessageBoxImage.Hand);        
        }
      }
    }

    private void CloseBulkImportWindow(System.Collections.Generic.List<BulkImportViewModel.ImportDataset> importLayers)
    {
      //Close the Bulk Import Window
      if (_bulkImportViewModel != null)
        _bulkImportViewModel.CloseBulkImportWindowEvent -= 
          new BulkImportViewModel.CloseBulkImportWindowEventHandler(CloseBulkImportWindow);
      
      if (_bulkImportWindow != null)
        _bulkImportWindow.Close();

      // A null or empty list means no datasets came back, so the dialog just closes and nothing is
      // imported.
      if (importLayers != null && importLayers.Any())
      {
        try
        {
          // The shared view model is seeded with the first dataset. ImportLayer is then called for
          // every dataset, the first included, with that dataset's own feature class, layer,
          // add-to-map flag and import method.
          _importViewModel = new ImportViewModel(_app, importLayers.First().FeatureClass, importLayers.First().Layer,
              importLayers.First().AddToMap);
          // A new empty list is assigned before the loop so that messages from all datasets
          // collect in one place; if three datasets run and two fail, both messages appear in one
          // window, joined by newlines.
          _importViewModel.ErrorList = new System.Collections.Generic.List<string>();


          importLayers.ForEach(il => _importViewModel.ImportLayer(_app, il.FeatureClass, il.Layer, il.AddToMap, il.ImportMethod, true, true));

          if (_importViewModel.ErrorList != null && _importViewModel.ErrorList.Any())
            ShowMessageWindow.RaiseMessageWindow(string.Join("\n", _importViewModel.ErrorList.ToArray<string>()), Seldanix.GISquirrel.Properties.Resources.ApplicationName, _app, null);
          else
            MessageBox.Show("Import complete.", Seldanix.GISquirrel.Properties.Resources.ApplicationName,
              MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
          MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName, 
            MessageBoxButton.OK, MessageBoxImage.Hand);
        }
      }
    }
  }
}

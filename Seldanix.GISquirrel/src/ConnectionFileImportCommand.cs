/*
 * Adds two ArcCatalog commands that import data into the database behind a selected, connected
 * GISquirrel connection file. The single-layer command opens a modal FeatureClassImportWindow.
 * When its view model raises the close event with a target feature class, the handler closes that
 * window, opens a modeless ImportWindow and starts ImportLayer for one map layer. The bulk command
 * opens a modal BulkImportWindow whose close event delivers a list of datasets, which are imported
 * one after another through a single ImportViewModel before the result is reported. Both show a
 * wait cursor while working and parent their WPF windows to the ArcGIS main window through its
 * hWnd.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using ESRI.ArcGIS.Carto;
using System.Collections.Generic;
using System.Windows.Interop;

namespace Seldanix.GISquirrel
{
    [ComVisible(true)]
    [Guid("6DF1ABAF-1C67-478E-81B8-DA4CB4182953")]
    [ProgId("GISquirrelPlugin.ConnectionFileImportFeatureClassCommand")]
    public class ConnectionFileImportFeatureClassCommand : ConnectionFileImportCommand
    {
        #region Constructors

        public ConnectionFileImportFeatureClassCommand()
        {
            // Unlike the export commands, this template reference is a braced GUID string rather
            // than a ProgID.
            _templateCmdGuid = "{6955B1FB-FF66-4E15-8A61-D4E64D73B689}";
        }
        #endregion

        #region Overriden Class Methods

        public override bool Enabled
        {
            get
            {
                // Importing a layer needs an ArcCatalog reference, ArcMap (IMxApplication), an
                // evaluation period that has not elapsed, at least one geo feature layer in the
                // map, and a selected connection file that is connected; any failed check disables
                // the button.
                if (_arcCatApp != null && _app is ESRI.ArcGIS.ArcMapUI.IMxApplication && !Licence.Instance.EvaluationTimeElapsed)
                {
                    if (ArcObjectsUtilitiesClass.CountGeoFeatureLayers(_app) > 0)
                    {
                        GxGisqConnectionFileClass connFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                        if (connFile != null)
                        {
                            return connFile.IsConnected;
                        }
                    }
                }
                return false;
            }
        }

        public override void OnClick()
        {
            if (_arcCatApp != null)
            {
                GxGisqConnectionFileClass connFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                // OnClick re-checks only the selection and its connection; the licence and
                // layer-count checks live in Enabled alone.
                if (connFile != null && connFile.IsConnected)
                {
                    ShowImportLayerWindow();
                }
            }
        }

        #endregion

        #region Private Methods

        private void ShowImportLayerWindow()
        {
            try
            {
                // The wait cursor is set before the windows are built and reset in the finally
                // block only after ShowDialog returns, so it stays on for the dialog's whole
                // lifetime, including any error box.
                ArcObjectsUtilitiesClass.ShowWaitCursor();

                var featureClassImportWindow = new FeatureClassImportWindow();

                // FullName is read with ?., so a selection that is not a connection file passes
                // null to the view model instead of throwing here.
                var featureClassViewModel = new FeatureClassEditViewModel(this._app,
                    WindowType.ImportLayer, (_arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass)?.FullName);
                featureClassImportWindow.DataContext = featureClassViewModel;

                // The handler receives the chosen target feature class, the original name, the
                // source map layer, whether to add the result to the map, and the import method;
                // it closes the feature class window first, even when dbFClass comes back null.
                featureClassViewModel.CloseFeatureClassWindowEvent += ((DbFeatureClass dbFClass, string originalFeatureClassName, ESRI.ArcGIS.Carto.IGeoFeatureLayer geoFeatureLayer, bool addLayerToMap, ImportMethodEnum importMethod) =>
                {
                    featureClassImportWindow.Close();

                    // A null feature class, or one without a connection file, ends the flow after
                    // the first window closes, with no import started.
                    if (dbFClass != null && dbFClass.ConnectionFile != null)
                    {
                        try
                        {
                            //// show import configuration screen
                            var importWindow = new ImportWindow();

                            var importWindowViewModel = new ImportViewModel(this._app, dbFClass, geoFeatureLayer,
                                addLayerToMap);
                            importWindow.DataContext = importWindowViewModel;

                            importWindowViewModel.CloseImportWindowEvent += (() =>
                            {
                                importWindow.Close();
                            });

                            // Owner is set from the ArcGIS hWnd so the WPF window is parented to
                            // the ArcGIS frame.
                            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(importWindow);
                            windowInteropHelper.Owner = new IntPtr(_app.hWnd);
                            // Show rather than ShowDialog keeps this window modeless, so
                            // ImportLayer on the next line starts while the import window is
                            // already on screen; the window closes only when its view model raises
                            // CloseImportWindowEvent.
                            importWindow.Show();
                            importWindowViewModel.ImportLayer(this._app, dbFClass, geoFeatureLayer, addLayerToMap,
                                importMethod, false, true);
                        }
                        catch
                        {
                            throw;
                        }
                    }
                });

                WindowInteropHelper windowInteropHelper2 = new WindowInteropHelper(featureClassImportWindow);
                windowInteropHelper2.Owner = new IntPtr(_app.hWnd);
                // ShowDialog blocks here until the feature class window closes, which happens
                // inside the close handler above.
                featureClassImportWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Exceptions raised while building or showing the dialog appear in an error box
                // titled with the application name.
                MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ArcObjectsUtilitiesClass.ShowDefaultCursor();
            }
        }

        #endregion
    }

    [ComVisible(true)]
    [Guid("9A64F267-9994-4057-B8B5-47F88201E6C2")]
    [ProgId("GISquirrelPlugin.ConnectionFileImportFeatureClassesCommand")]
    public class ConnectionFileImportFeatureClassesCommand : ConnectionFileImportCommand
    {
        #region Constructors

        public ConnectionFileImportFeatureClassesCommand()
        {
            _templateCmdGuid = "{F41113C8-B87A-417D-9069-29BF4B68C07D}";
        }

        #endregion

        #region Overriden Class Methods

        /// <summary>
        /// Enabled checks only for a connected connection file. The evaluation licence is checked
        /// in OnClick instead, so after the evaluation ends the button stays enabled but a click
        /// does nothing.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                if (_arcCatApp != null)
                {
                    GxGisqConnectionFileClass connFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                    if (connFile != null)
                    {
                        return connFile.IsConnected;
                    }
                }

                return false;
            }
        }

        public override void OnClick()
        {
            if (_arcCatApp != null)
            {
                GxGisqConnectionFileClass connFile = _arcCatApp.Catalog.SelectedObject as GxGisqConnectionFileClass;
                if (connFile != null && connFile.IsConnected && !Licence.Instance.EvaluationTimeElapsed)
                {
                    ShowBulkImportWindow();
                }
            }
        }
        #endregion

        #region Private Methods

        private void ShowBulkImportWindow()
        {
            // Both the application and ArcCatalog references must be present and the selected
            // object must be a connection file; otherwise the method returns without showing
            // anything.
            if (_app != null && _arcCatApp != null)
            {
                var connFile = _arcCatApp.SelectedObject as GxGisqConnectionFileClass;
                if (connFile != null)
                {
                    try
                    {
                        ArcObjectsUtilitiesClass.ShowWaitCursor();

                        var bulkImportWindow = new BulkImportWindow();

                        var bulkImportWindowViewModel = new BulkImportViewModel(this._app, connFile.FullName);
                        bulkImportWindowViewModel.CloseBulkImportWindowEvent +=
                            ((List<BulkImportViewModel.ImportDataset> importLayers) =>
                            {
                                // Closes the bulk window before importing, so the imports run
                                // after the dialog is gone.
                                if (bulkImportWindow != null)
                                {
                                    bulkImportWindow.Close();
                                }

                                // A null or empty list goes straight to disposing the view model,
                                // so nothing is imported or reported.
                                if (importLayers != null && importLayers.Any())
                                {
                                    //// loop through the import layers
                                    try
                                    {
                                        // One ImportViewModel is seeded with the first dataset's
                                        // feature class, layer and map flag and reused for all
                                        // datasets, so the ErrorList set just below is shared by
                                        // every ImportLayer call and read once afterwards.
                                        var importWindowViewModel = new ImportViewModel(this._app,
                                            importLayers.First().FeatureClass, importLayers.First().Layer,
                                            importLayers.First().AddToMap);
                                        importWindowViewModel.ErrorList = new List<string>();

                                        // Datasets are imported in list order, each with its own
                                        // feature class, layer, map flag and import method; this
                                        // call passes true, true where the single-layer command
                                        // passes false, true.
                                        importLayers.ForEach(il =>
                                        {
                                            importWindowViewModel.ImportLayer(this._app, il.FeatureClass, il.Layer,
                                                il.AddToMap, il.ImportMethod, true, true);
                                        });
                                        if (importWindowViewModel.ErrorList != null &&
                                            importWindowViewModel.ErrorList.Any())
                                        {
                                            // Collected errors are joined with newlines into one
                                            // message window; for example, entries "A" and "B"
                                            // appear as two lines. An empty list shows the plain
                                            // "Import complete." box instead.
                                            ShowMessageWindow.RaiseMessageWindow(
                                                String.Join("\n", importWindowViewModel.ErrorList.ToArray()),
                                                Seldanix.GISquirrel.Properties.Resources.ApplicationName, this._app, null);
                                        }
                                        else
                                        {
                                            MessageBox.Show("Import complete.", Seldanix.GISquirrel.Properties.Resources.ApplicationName,
                                                MessageBoxButton.OK, MessageBoxImage.Information);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // An exception from any ImportLayer call ends the loop, so
                                        // later datasets are not imported. The view model is still
                                        // disposed afterwards, because disposal sits outside this
                                        // try.
                                        MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                }

                                // The captured variable is set to null after Dispose, so a second
                                // raise of the close event skips disposal instead of disposing
                                // twice.
                                if (bulkImportWindowViewModel != null)
                                {
                                    bulkImportWindowViewModel.Dispose();
                                    bulkImportWindowViewModel = null;
                                }
                            });
                        // DataContext is assigned after the close handler is attached, so the
                        // handler is in place before the window binds to the view model.
                        bulkImportWindow.DataContext = bulkImportWindowViewModel;

                        WindowInteropHelper windowInteropHelper = new WindowInteropHelper(bulkImportWindow);
                        windowInteropHelper.Owner = new IntPtr(_app.hWnd);
                        bulkImportWindow.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions whose Source is PresentationFramework, the WPF assembly, are
                        // swallowed without a message; all others are shown in an error box.
                        if (ex.Source != "PresentationFramework")
                            MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        ArcObjectsUtilitiesClass.ShowDefaultCursor();
                    }
                }
            }
        }

        #endregion
    }
}

/*
 * Opens the modal feature class administration dialog, loaded with the last-used connection file
 * when that file can still be used. ShowFeatureClassesAdminWindow checks the stored path and
 * builds the view model with the connection file or null. It then shows the dialog owned by
 * ArcMap's main window. The view model's OK event goes to CloseFeatureClassesAdminWindow, which
 * detaches itself and closes the dialog.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using System.Windows.Interop;
using System.Windows;
using System.IO;

namespace Seldanix.GISquirrel
{
  [ComVisible(true)]
  [Guid("4F9AC834-3D25-4AAB-9ABB-D545926C0CB1")]
  public class FeatureClassAdmin : CommandBaseClass
  {
    private FeatureClassAdminWindow _featureClassesAdminWindow;
    private FeatureClassAdminViewModel _featureClassesAdminViewModel;

    /// <summary>
    /// The caption resource with its ampersand accelerator marker removed, used as the status bar
    /// text.
    /// </summary>
    string _message = Seldanix.GISquirrel.Properties.Resources.CommandCaptionFeatureClassAdmin.Replace("&", string.Empty);

    public override void OnClick()
    {
      ShowFeatureClassesAdminWindow();
    }

    public override string Message
    {
      get { return _message; }
    }

    public override string Caption
    {
      get { return Seldanix.GISquirrel.Properties.Resources.CommandCaptionFeatureClassAdmin; }
    }

    public override bool Enabled
    {
      // Enabled until the licence evaluation time has elapsed.
      get { return (!Licence.Instance.EvaluationTimeElapsed); }
    }

    private void ShowFeatureClassesAdminWindow()
    {
      if (_app != null)
      {
        try
        {
          ArcObjectsUtilitiesClass.ShowWaitCursor();

          ConnectionFile cf = null;
          // The stored path is used only when it is non-empty and the file exists; otherwise the
          // dialog opens without a connection.
          if (!string.IsNullOrEmpty(Seldanix.GISquirrel.Properties.Settings.Default.LastUsedConnectionFile) && File.Exists(Seldanix.GISquirrel.Properties.Settings.Default.LastUsedConnectionFile))
          {
            try
            {
              cf = new ConnectionFile(Seldanix.GISquirrel.Properties.Settings.Default.LastUsedConnectionFile, false);
              // A connection whose database fails the metadata table check is dropped, so the
              // dialog starts with null instead of an unusable connection.
              if (!GISquirrelUtilities.CheckMetadataTable(DbFactory.CreateDb(cf), true))
              {
                cf = null;
              }
            }
            catch(Exception ex)
            {
              // A failure while opening the stored connection is reported, but the dialog still
              // opens, with null.
              cf = null;
              MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName,
                MessageBoxButton.OK, MessageBoxImage.Hand);
            }
          }

          _featureClassesAdminWindow = new FeatureClassAdminWindow();
          _featureClassesAdminViewModel = new FeatureClassAdminViewModel(_app, cf);

          _featureClassesAdminViewModel.OkFeatureClassesAdminWindowEvent += 
            new FeatureClassAdminViewModel.OkFeatureClassesAdminWindowEventEventHandler(CloseFeatureClassesAdminWindow);

          _featureClassesAdminWindow.DataContext = _featureClassesAdminViewModel;

          WindowInteropHelper wih = new WindowInteropHelper(_featureClassesAdminWindow);
          wih.Owner = new IntPtr(_app.hWnd);

          _featureClassesAdminWindow.ShowDialog();

        }
        catch(Exception ex)
        {
          // Once the dialog exists, the error box is owned by it so that it stays in front;
          // earlier failures use an unowned box.
          if(_featureClassesAdminWindow != null)
            MessageBox.Show(_featureClassesAdminWindow, ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName,
              MessageBoxButton.OK, MessageBoxImage.Hand);
          else
            MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName,
              MessageBoxButton.OK, MessageBoxImage.Hand);
        }
      }
    }

    private void CloseFeatureClassesAdminWindow()
    {
      _featureClassesAdminViewModel.OkFeatureClassesAdminWindowEvent -= 
        new FeatureClassAdminViewModel.OkFeatureClassesAdminWindowEventEventHandler(CloseFeatureClassesAdminWindow);

      _featureClassesAdminWindow.Close();
    }
  }
}

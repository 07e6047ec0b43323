/*
 * Opens the modal Options dialog owned by ArcMap's main window, and saves the application settings
 * when the dialog's view model raises its Close event.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using System.Windows.Interop;
using System.Windows;

namespace Seldanix.GISquirrel
{
  [ComVisible(true)]
  [Guid("8F91647C-77CA-4C0D-8451-3195CF8B7203")]
  public class Options : CommandBaseClass
  {

    private OptionsWindow _optionsWindow;
    private OptionsViewModel _optionsViewModel;

    /// <summary>
    /// The status bar text is the options caption resource without its ampersand accelerator
    /// marker.
    /// </summary>
    string _message = Seldanix.GISquirrel.Properties.Resources.CommandCaptionOptions.Replace("&", string.Empty);

    public override void OnClick()
    {
      ShowOptionsWindow();
    }

    public override string Message
    {
      get { return _message; }
    }

    public override string Caption
    {
      get { return Seldanix.GISquirrel.Properties.Resources.CommandCaptionOptions; }
    }

    private void ShowOptionsWindow()
    {
      if (_app != null)
      {
        try
        {
          ArcObjectsUtilitiesClass.ShowWaitCursor();
          _optionsWindow = new OptionsWindow();
          _optionsViewModel = new OptionsViewModel();


          // The anonymous handler reads the _optionsWindow field when the event fires, so it
          // closes whichever window that field holds at that time.
          _optionsViewModel.Close += delegate (bool save)
          {
            Seldanix.GISquirrel.Properties.Settings.Default.Save();
            _optionsWindow.Close();
          };

          _optionsWindow.DataContext = _optionsViewModel;

          WindowInteropHelper wih = new WindowInteropHelper(_optionsWindow);
          wih.Owner = new IntPtr(_app.hWnd);

          _optionsWindow.ShowDialog();

        }
        catch(Exception ex)
        {
          // Any failure while building or showing the dialog is shown with a stop icon.
          MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName, 
            MessageBoxButton.OK, MessageBoxImage.Hand);        }
      }
    }
  }
}

/*
 * Shows a modal About dialog over the ArcMap main window when the command is clicked.
 * ShowAboutWindow builds a fresh window and view model on each click and binds them. The view
 * model's close event goes to CloseAboutWindow, which detaches the handler and closes the window.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using System.Windows.Interop;
using Seldanix.GISquirrel;

namespace Seldanix.GISquirrel
{
  [ComVisible(true)]
  [Guid("2EA45CE5-D5AD-44DA-8CE1-E1545F78B583")]
  public class About : CommandBaseClass
  {

    private AboutWindow _aboutWindow;
    private AboutViewModel _aboutWindowViewModel;

    public override void OnClick()
    {
      ShowAboutWindow();
    }

    public override string Message
    {
      get 
      { 
        return "About"; 
      }
    }

    public override string Caption
    {
      get { return "&About"; }
    }

    private void ShowAboutWindow()
    {
      // Without the application hook that OnCreate sets, there is no main window handle to own the
      // dialog, so nothing is shown.
      if (_app != null)
      {

        _aboutWindow = new AboutWindow();
        _aboutWindowViewModel = new AboutViewModel();
        _aboutWindowViewModel.CloseAboutWindowEvent += 
          new EventHandler(CloseAboutWindow);

        _aboutWindow.DataContext = _aboutWindowViewModel;

        WindowInteropHelper wih = new WindowInteropHelper(_aboutWindow);
        wih.Owner = new IntPtr(_app.hWnd);

        _aboutWindow.ShowDialog();

      }
    }

    private void CloseAboutWindow(object sender, EventArgs e)
    {
      _aboutWindowViewModel.CloseAboutWindowEvent -= 
        new EventHandler(CloseAboutWindow);

      _aboutWindow.Close();
    }
  }

}

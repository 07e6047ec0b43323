/*
 * Shows the modal Help dialog over ArcMap's main window and builds a new window and view model on
 * each click. The view model's close event goes to CloseHelpWindow, which detaches the handler and
 * closes the window. OnClick shows any exception from this path in a warning box.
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
  [Guid("0E9DC345-9D7E-494E-8D01-73DBD7629751")]
  public class Help : CommandBaseClass
  {

    private HelpWindow _helpWindow;
    private HelpViewModel _helpWindowViewModel;

    public override void OnClick()
    {
      try
      {
        ShowHelpWindow();
      }
      catch(Exception ex)
      {
        MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName,
          MessageBoxButton.OK, MessageBoxImage.Exclamation);
      }
    }

    public override string Message
    {
      get 
      { 
        return "Help"; 
      }
    }

    public override string Caption
    {
      get 
      { 
        return "&Help"; 
      }
    }

    private void ShowHelpWindow()
    {
      // No dialog is shown until OnCreate has supplied the application, whose window handle
      // becomes the owner.
      if (_app != null)
      {

        _helpWindow = new HelpWindow();
        _helpWindowViewModel = new HelpViewModel();
        _helpWindowViewModel.CloseHelpWindowEvent += 
          new EventHandler(CloseHelpWindow);

        _helpWindow.DataContext = _helpWindowViewModel;

        WindowInteropHelper wih = new WindowInteropHelper(_helpWindow);
        wih.Owner = new IntPtr(_app.hWnd);

        _helpWindow.ShowDialog();

      }
    }

    private void CloseHelpWindow(object sender, EventArgs e)
    {
      _helpWindowViewModel.CloseHelpWindowEvent -= 
        new EventHandler(CloseHelpWindow);

      _helpWindow.Close();
    }
  }

}

/*
 * Guards a GISquirrel editing session inside ArcMap. While an instance is alive, the main window's
 * Close button and Alt+F4 are disabled, and selected command invocations are intercepted so the
 * GISquirrel layers are stopped through GISquirrelExtension. Construction locks the window and
 * Unlock restores it; the finalizer calls Unlock only when it was never called explicitly.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
  public class EditorCustomizationFilter : ICustomizationFilter
  {
    private IApplication _app = null;
    /// <summary>
    /// When false, the warnings shown when no application is held are suppressed.
    /// </summary>
    private bool _showMsg = true;

    public EditorCustomizationFilter(IApplication app, bool showMsg)
    {
      _app = app;
      _showMsg = showMsg;
      //Disable the window's Close button and Alt+F4
      WinApi.ToggleWindowCloseButtonState(new IntPtr(_app.hWnd), true);
      WinApi.DisableAltF4();
    }

    ~EditorCustomizationFilter()
    {
      // Fallback for a filter that is dropped without Unlock, so the window's Close button and
      // Alt+F4 are eventually restored.
      Unlock();
    }

    public void Unlock()
    {
      //Enable the window's Close button and Alt+F4
      WinApi.ToggleWindowCloseButtonState(new IntPtr(_app.hWnd), false);
      WinApi.EnableAltF4();
      // Already restored: the finalizer must not restore them later, under a newer filter.
      GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Override method to process events raised by core customization - ICustomizationFilter implementation
    /// </summary>
    /// <param name="custEventType"></param>
    /// <param name="eventCtx"></param>
    /// <returns></returns>
    public bool OnCustomizationEvent(esriCustomizationEvent custEventType, object eventCtx)
    {
      //Handle Stop Editing and Close commands
      try
      {
        // Only command invocations are examined; every other customization event returns false and
        // passes through.
        if (custEventType == esriCustomizationEvent.esriCEInvokeCommand)
        {
          if (eventCtx != null)
          {
            ICommandItem item = eventCtx as ICommandItem;

            if (item != null)
            {
              switch (item.ID.Value.ToString())
              {
                // For these two IDs the static StopEdit flag is set and the GISquirrel layers of
                // the current map are stopped. True is then returned so that ArcMap does not run
                // the command itself. The last argument is the inverse of ApiCall, so a session
                // started by the Start Editing command, which clears ApiCall, passes true.
                case "{59D2AFD1-9EA2-11D1-9165-0080C718DF97}":
                case "{C0A4FA87-FE3D-4647-BE3E-DD91A48F67B1}":
                  if (_app != null)
                  {
                    GISquirrelExtension.StopEdit = true; 
                    List<string> errorList = new List<string>();
                    GISquirrelExtension.StopEditingLayers(true, ArcObjectsUtilitiesClass.Map(_app), ref errorList, !GISquirrelExtension.ApiCall);
                  }
                  else
                  {
                    if (_showMsg)
                      MessageBox.Show("Please use Stop Editing on the Editing menu of the GISquirrel toolbar to stop the editing session.",
                        Seldanix.GISquirrel.Properties.Resources.ApplicationName, 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                  }
                  return true;
                // Here editing is stopped, but the switch breaks and the method returns false, so
                // the command still runs afterwards. True is returned only when no application is
                // held and messages are enabled, which blocks the command after the warning.
                case "{119591DB-0255-11D2-8D20-080009EE4E51}":
                  if (_app != null)
                  {
                    List<string> errorList = new List<string>();
                    GISquirrelExtension.StopEditingLayers(true, ArcObjectsUtilitiesClass.Map(_app), ref errorList, !GISquirrelExtension.ApiCall);
                  }
                  else
                  {
                    if (_showMsg)
                    {
                      MessageBox.Show("Please end the pending GISquirrel editing session using Stop Editing on the Editing menu of the GISquirrel toolbar before closing ArcMap.",
                        Seldanix.GISquirrel.Properties.Resources.ApplicationName, 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                      return true;
                    }
                  }
                  break;
                default:
                  // Any other command ID passes through unchanged.
                  return false;
              }
            }
          }
          return false;
        }
        return false;
      }
      catch
      {
        throw;
      }
    }
  }
}

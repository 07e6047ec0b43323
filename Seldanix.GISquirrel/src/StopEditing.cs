/*
 * Ends the GISquirrel editing session on the current map through
 * GISquirrelExtension.StopEditingLayers. The command is enabled only while the extension's
 * EditDetails list of edit layers is non-empty.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using System.Windows.Interop;
using System.Windows;
using System.Collections.Generic;

namespace Seldanix.GISquirrel
{
  [ComVisible(true)]
  [Guid("788749D3-B526-43A9-9579-3554415DC2F4")]
  public class StopEditing : CommandBaseClass
  {
    public override void OnClick()
    {
      try
      {
        if (_app != null)
        {
          List<string> errorList = new List<string>();
          // The error list passed by reference is not read afterwards; exceptions are shown in a
          // plain message box with no caption.
          GISquirrelExtension.StopEditingLayers(true, ArcObjectsUtilitiesClass.Map(_app), ref errorList, true);
        }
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
        return "Stop Editing";
      }
    }

    public override string Caption
    {
      get { return "St&op Editing"; }
    }

    public override bool Enabled
    {
      get
      {
        bool enabled = false;
        // Without the application hook, the command stays disabled.
        if (_app != null)
        {
          if (GISquirrelExtension.EditDetailsInstance.EditLayers.Count == 0)
            enabled = false;
          else
            enabled = true;
        }
        return enabled;
      }
    }
  }
}

/*
 * Sends the fixed text "aaa" to the MessageHandler singleton's message window on each click; its
 * Message and Caption follow the same pattern as the other commands.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using System.Windows.Interop;
using System.Windows;
using System.Timers;

namespace Seldanix.GISquirrel
{
  [ComVisible(true)]
  [Guid("3771D7B3-D91E-4D94-89B4-24F4784844CD")]
  public class MessageWindowCommand : CommandBaseClass
  {

    public override void OnClick()
    {
      MessageHandler.Instance.ShowMessageInMessageWindow("aaa");

    }

    public override string Message
    {
      get 
      { 
        return "MessageWindowCommand"; 
      }
    }

    public override string Caption
    {
      get { return "&MessageWindowCommand"; }
    }
  }
}

/*
 * A WinForms control that the desktop application hosts as a COM dockable window. It holds a
 * single read-only, multiline, vertically scrolling text box that fills the control. Between
 * OnCreate and OnDestroy it listens to the MessageHandler singleton's ShowMessage event. Each
 * message replaces the box's whole text, so the window shows only the latest message.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The docked message window that MessageHandler opens by this class's GUID. It shows the
    /// text MessageHandler sends.
    /// </summary>
    [ComVisible(true)]
    [Guid("2079DF49-CBB5-45f4-A1C0-3E3AB866389A")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GISquirrelPlugin.MessageDockableWindow")]
    public class MessageDockableWindow : UserControl, IDockableWindowDef
    {
        private readonly TextBox _textBoxMessage = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        [ComRegisterFunction, ComVisible(false)]
        static void RegisterFunction(System.Type registerType)
        {
            // At COM registration, the class's CLSID key is added to the dockable-window category
            // so the application can offer it. The doubled braces in the interpolated string put
            // literal braces around the GUID.
            MxDockableWindows.Register($@"HKEY_CLASSES_ROOT\CLSID\{{{registerType.GUID}}}");
        }

        [ComUnregisterFunction, ComVisible(false)]
        static void UnregisterFunction(System.Type registerType)
        {
            MxDockableWindows.Unregister($@"HKEY_CLASSES_ROOT\CLSID\{{{registerType.GUID}}}");
        }

        public MessageDockableWindow()
        {
            Controls.Add(_textBoxMessage);
        }

        private void ShowMessage(string messageText)
        {
            // This assigns the text rather than appending it, so earlier messages are not kept.
            _textBoxMessage.Text = messageText;
        }

        string IDockableWindowDef.Caption
        {
            get { return $"{Properties.Resources.ApplicationName} Messages"; }
        }

        int IDockableWindowDef.ChildHWND
        {
            // The application docks the window by this handle, which is the control's own window
            // handle.
            get { return Handle.ToInt32(); }
        }

        string IDockableWindowDef.Name
        {
            get { return GetType().Name; }
        }

        void IDockableWindowDef.OnCreate(object hook)
        {
            // Subscribing in OnCreate and removing the handler in OnDestroy means the singleton
            // stops holding a reference to this control once the window is destroyed.
            MessageHandler.Instance.ShowMessage += ShowMessage;
        }

        void IDockableWindowDef.OnDestroy()
        {
            MessageHandler.Instance.ShowMessage -= ShowMessage;
        }

        object IDockableWindowDef.UserData
        {
            get { return null; }
        }
    }
}

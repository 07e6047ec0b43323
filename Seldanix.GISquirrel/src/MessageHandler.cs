/*
 * Singleton that shows text in an ArcGIS dockable window. Application must be set first; each
 * message then opens the window, which is looked up once by a fixed ID and cached, and passes the
 * text to ShowMessage subscribers.
 */
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    internal class MessageHandler
    {
        private IApplication _app;
        private IDockableWindow _dockWindow;

        internal delegate void ShowMessageEventHandler(string messageText);

        internal event ShowMessageEventHandler ShowMessage;

        internal static readonly MessageHandler Instance = new MessageHandler();

        private MessageHandler()
        {
        }

        internal void ShowMessageInMessageWindow(string messageText)
        {
            // If Application has not been set, the window lookup fails and the exception reaches
            // the caller.
            OpenMessageWindow(_app);
            // The event is raised only after the window is shown; with no subscriber the text is
            // dropped.
            ShowMessage?.Invoke(messageText);
        }

        private void OpenMessageWindow(IApplication application)
        {
            try
            {
                if (_dockWindow == null)
                {
                    IDockableWindowManager dockWinMgr = (IDockableWindowManager) application;
                    UID dockWinID = new UIDClass();
                    dockWinID.Value = "{2079DF49-CBB5-45f4-A1C0-3E3AB866389A}";
                    _dockWindow = dockWinMgr.GetDockableWindow(dockWinID);
                }

                _dockWindow.Show(true);
            }
            catch
            {
                throw;
            }
        }

        public IApplication Application
        {
            set { _app = value; }
        }
    }
}

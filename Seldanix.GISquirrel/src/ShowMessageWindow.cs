using System;
using System.Windows;
using System.Windows.Interop;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Shows a long message, such as a list of errors, in a modal window with a scrolling text box.
    /// </summary>
    internal static class ShowMessageWindow
    {
        /// <summary>
        /// The window is owned by owner when that is a window, else by the application's main
        /// window.
        /// </summary>
        internal static void RaiseMessageWindow(string message, string caption, IApplication app, object owner = null)
        {
            var window = new MessageWindow();
            window.Title = caption;
            window.TextBoxMessage.Text = message;
            window.ButtonOk.Click += (s, e) => window.Close();
            if (owner is Window)
                window.Owner = (Window)owner;
            else if (app != null)
                new WindowInteropHelper(window).Owner = new IntPtr(app.hWnd);
            window.ShowDialog();
        }
    }
}

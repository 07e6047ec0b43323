/*
 * Code-behind for a WPF message window, not exposed to COM, whose constructor only loads its XAML
 * layout.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public partial class MessageWindow : GISquirrelWindow
    {
        public MessageWindow()
        {
            InitializeComponent();
        }
    }
}

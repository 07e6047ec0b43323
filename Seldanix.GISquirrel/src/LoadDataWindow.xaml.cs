/*
 * Code-behind for a WPF load-data window excluded from COM export, whose layout comes from its
 * XAML markup.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public partial class LoadDataWindow : GISquirrelWindow
    {
        public LoadDataWindow()
        {
            // Generated by the WPF build from LoadDataWindow.xaml; it creates and wires the
            // declared elements.
            InitializeComponent();
        }
    }
}

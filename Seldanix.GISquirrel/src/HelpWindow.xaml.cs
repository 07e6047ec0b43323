/*
 * Code-behind for a WPF help window that the attribute keeps hidden from COM clients; its only
 * logic is loading the paired XAML.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public partial class HelpWindow : GISquirrelWindow
    {
        public HelpWindow()
        {
            // Builds the elements declared in HelpWindow.xaml; named controls stay null until this
            // runs.
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for a WPF import window hidden from COM clients; its only logic is the constructor
 * loading the paired XAML markup.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public partial class ImportWindow : GISquirrelWindow
    {
        public ImportWindow()
        {
            // Must run first so that controls declared in the markup exist before anything uses
            // them.
            InitializeComponent();
        }
    }
}

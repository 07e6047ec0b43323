/*
 * Code-behind for a WPF window, hidden from COM callers, whose constructor only builds the UI from
 * its XAML.
 */
using ESRI.ArcGIS.esriSystem;
using Npgsql;
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Interaction logic for SelectDatabaseTypeWindow.xaml
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class SelectDatabaseTypeWindow : GISquirrelWindow
    {
        public SelectDatabaseTypeWindow()
        {
            // Generated from the XAML partial, it instantiates the declared elements.
            InitializeComponent();
        }
    }
}

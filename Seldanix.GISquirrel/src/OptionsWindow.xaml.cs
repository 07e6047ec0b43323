/*
 * Code-behind for a WPF options window, not exposed to COM; the constructor just loads its XAML
 * layout.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public partial class OptionsWindow : GISquirrelWindow
    {
        public OptionsWindow()
        {
            InitializeComponent();
        }
    }
}

/*
 * WPF window code-behind that, on construction, only builds the controls from its XAML file.
 */
using System.Windows;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Interaction logic for StartEditingWindow.xaml
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class StartEditingWindow : GISquirrelWindow
    {
        public StartEditingWindow()
        {
            // Without this call the window would show none of its markup-defined content.
            InitializeComponent();
        }

    }
}

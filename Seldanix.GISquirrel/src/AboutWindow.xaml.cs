/*
 * Code-behind for the About window, whose constructor does nothing but load the window's
 * XAML-defined content.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Label = System.Windows.Controls.Label;

namespace Seldanix.GISquirrel
{
    ///<summary>
    /// Interaction logic for AboutWindow.xaml
    ///</summary>
    [ComVisible(false)]
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            // Builds the controls declared in the XAML; named elements are usable only after this
            // call.
            InitializeComponent();
        }

    }
}

/*
 * Code-behind for a WPF window; construction just loads the matching XAML definition.
 */
using System.Windows;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Interaction logic for RegistrationWindow.xaml
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class RegistrationWindow : GISquirrelWindow
    {
        public RegistrationWindow()
        {
            // Any code that touches named controls must come after this generated call.
            InitializeComponent();
        }
    }
}

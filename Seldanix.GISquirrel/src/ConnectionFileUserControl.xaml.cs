/*
 * WPF control whose constructor only loads its XAML-defined layout.
 */
namespace Seldanix.GISquirrel {

    public partial class ConnectionFileUserControl : System.Windows.Controls.UserControl {

        public ConnectionFileUserControl() {
            InitializeComponent();
        }
    }
}

/*
 * Constructing this control runs InitializeComponent, which builds its visual tree from XAML
 * markup.
 */
namespace Seldanix.GISquirrel {

    public partial class FeatureClassUserControlButtons : System.Windows.Controls.UserControl {

        public FeatureClassUserControlButtons() {
            InitializeComponent();
        }
    }
}

/*
 * WPF user control; its constructor only calls InitializeComponent to load the XAML-declared
 * content.
 */
namespace Seldanix.GISquirrel {

    public partial class FeatureClassUserControlFeatureClass : System.Windows.Controls.UserControl {

        public FeatureClassUserControlFeatureClass() {
            InitializeComponent();
        }
    }
}

using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for FeatureClassImportWindow.xaml
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public partial class FeatureClassImportWindow : GISquirrelWindow
	{

		/// <summary>
		/// Konstructor for a new instance
		/// </summary>
		public FeatureClassImportWindow()
		{
			// Loads the XAML. ComboBoxLayerImport, ComboBoxImportMethods and ComboBoxLutSchema
			// exist only after this call, so anything that fills them must follow it.
			InitializeComponent();
		}
	} // class
} // namespace

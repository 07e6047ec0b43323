using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for FeatureClassEditWindow.xaml
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public partial class FeatureClassEditWindow : GISquirrelWindow
	{

		/// <summary>
		/// Konstructor for a new instance
		/// </summary>
		public FeatureClassEditWindow()
		{
			// Loads the XAML. The ID and geometry column cells each hold a ComboBox and a TextBox
			// in the same grid cell, and both stay null until this runs.
			InitializeComponent();
		}
	} // class
} // namespace

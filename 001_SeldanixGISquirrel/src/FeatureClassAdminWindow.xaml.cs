namespace Seldanix.GISquirrel
{

	/// <summary>
	/// Interaction logic for FeatureClassAdminWindow.xaml
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public partial class FeatureClassAdminWindow : GISquirrelWindow
	{

		/// <summary>
		/// Konstructor for a new instance
		/// </summary>
		public FeatureClassAdminWindow()
		{
			// Loads the XAML. ListViewFeatureClasses and the action buttons are null before this,
			// so anything that touches them must come after it.
			InitializeComponent();
		}
	} // class
} // namespace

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

		/// <summary>
		/// ListView.SelectedItems cannot be bound, so the selection is handed to the view model here.
		/// </summary>
		private void ListViewFeatureClasses_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			((FeatureClassAdminViewModel)DataContext).SelectedFeatureClasses = ListViewFeatureClasses.SelectedItems;
		}
	} // class
} // namespace

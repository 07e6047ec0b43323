namespace Seldanix.GISquirrel
{

	/// <summary>
	/// Interaction logic for FeatureClassReportWindow.xaml
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public partial class FeatureClassReportWindow : GISquirrelWindow
	{

		/// <summary>
		/// Konstructor for a new instance
		/// </summary>
		public FeatureClassReportWindow()
		{
			// Loads the XAML. ButtonOk is both the default and the cancel button, so Enter and
			// Escape both trigger it.
			InitializeComponent();
		}
	} // class
} // namespace

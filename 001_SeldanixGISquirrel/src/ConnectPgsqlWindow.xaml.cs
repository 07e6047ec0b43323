namespace Seldanix.GISquirrel
{

	/// <summary>
	/// Interaction logic for ConnectPgsqlWindow.xaml
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public partial class ConnectPgsqlWindow : GISquirrelWindow
	{

		/// <summary>
		/// Konstructor for a new instance
		/// </summary>
		public ConnectPgsqlWindow()
		{
			// Loads the XAML. TextBoxHost, TextBoxPort, ComboBoxSslMode and the other named
			// controls are null until this call returns.
			InitializeComponent();
		}
	} // class
} // namespace

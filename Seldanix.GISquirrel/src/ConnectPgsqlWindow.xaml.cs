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

		/// <summary>
		/// The database list is loaded when its drop-down opens.
		/// </summary>
		private void ComboBoxDatabase_DropDownOpened(object sender, System.EventArgs e)
		{
			((ConnectPgsqlViewModel)DataContext).LoadDatabasesCommand.Execute(null);
		}
	} // class
} // namespace

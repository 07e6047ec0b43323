using System.CodeDom.Compiler;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for ConnectMssqlWindow.xaml
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public partial class ConnectMssqlWindow : GISquirrelWindow
	{

		/// <summary>
		/// Konstructor for a new instance
		/// </summary>
		public ConnectMssqlWindow()
		{
			// Loads the XAML and assigns the named fields. ComboBoxServer, both authentication
			// radio buttons and TextBoxPassword stay null until this has run.
			InitializeComponent();
		}

		/// <summary>
		/// The server and database lists are loaded when their drop-downs open.
		/// </summary>
		private void ComboBoxServer_DropDownOpened(object sender, System.EventArgs e)
		{
			((ConnectMssqlViewModel)DataContext).LoadServersCommand.Execute(null);
		}

		private void ComboBoxDatabase_DropDownOpened(object sender, System.EventArgs e)
		{
			((ConnectMssqlViewModel)DataContext).LoadDatabasesCommand.Execute(null);
		}
	} // class
} // namespace

using System.Runtime.InteropServices;
using System.Windows;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for BulkImportWindow.xaml
	/// </summary>
	[ComVisible(false)]
	public partial class BulkImportWindow: GISquirrelWindow
	{
		public BulkImportWindow()
		{
			// Assigns DataGridImportDatasets, TextBoxDatabase and the buttons; use them only after
			// this call.
			InitializeComponent();
		}
	}
}

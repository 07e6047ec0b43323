using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.esriSystem;
using Font = System.Drawing.Font;
using MessageBox = System.Windows.MessageBox;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for SearchWindow.xaml
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public partial class SearchWindow : GISquirrelWindow
	{
	} // class SearchWindow
} // namespace Seldanix.GISquirrel

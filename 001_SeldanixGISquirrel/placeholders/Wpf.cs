// TEMPORARY compile placeholder: owner deletes this file when the real types exist. Never ships.
using System; using ESRI.ArcGIS.Geometry; using ESRI.ArcGIS.Carto;
namespace Seldanix.GISquirrel {
public class SelectionBindingTextBox : System.Windows.Controls.TextBox {}
public class ScrollIntoViewListBox : System.Windows.Controls.ListBox {}
}

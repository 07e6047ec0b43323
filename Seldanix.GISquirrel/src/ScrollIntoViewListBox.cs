using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// A ListBox that scrolls its selected item into view whenever the selection changes.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ScrollIntoViewListBox : ListBox
    {
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem != null)
                ScrollIntoView(SelectedItem);
        }
    }
}

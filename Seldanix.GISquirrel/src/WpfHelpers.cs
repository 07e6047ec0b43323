using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Visual tree helpers and DataGrid row and cell lookups for the behaviours.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public static class WpfHelpers
    {
        /// <summary>
        /// Returns the first descendant of type T of the parent (depth first), or null.
        /// </summary>
        public static T GetVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T result = child as T ?? GetVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// Returns the element itself or its nearest visual ancestor of type T, or null.
        /// </summary>
        public static T GetVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null && !(child is T))
                child = VisualTreeHelper.GetParent(child);
            return child as T;
        }

        /// <summary>
        /// Returns the nearest visual ancestor of type T, or null.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            return child == null ? null : GetVisualParent<T>(VisualTreeHelper.GetParent(child));
        }

        /// <summary>
        /// Returns the element itself or its nearest ancestor of type T, or null. Content elements
        /// (a Run in a TextBlock, for example) are not in the visual tree and go up through their
        /// logical parent.
        /// </summary>
        public static T TryFindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null && !(child is T))
            {
                if (child is Visual)
                    child = VisualTreeHelper.GetParent(child);
                else
                    child = child is ContentElement ? ContentOperations.GetParent((ContentElement)child) ?? LogicalTreeHelper.GetParent(child) : null;
            }
            return child as T;
        }

        /// <summary>
        /// Returns the row of the item, scrolling it into view when it is not realized.
        /// </summary>
        public static DataGridRow GetRow(DataGrid grid, object item)
        {
            if (item == null)
                return null;
            DataGridRow row = grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
            if (row == null)
            {
                grid.UpdateLayout();
                grid.ScrollIntoView(item);
                row = grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
            }
            return row;
        }

        /// <summary>
        /// Returns the cell of the row in the column, scrolling it into view when it is not realized.
        /// </summary>
        public static DataGridCell GetCell(DataGrid grid, DataGridRow row, DataGridColumn column)
        {
            if (row == null || column == null)
                return null;
            DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(row);
            if (presenter == null)
            {
                row.ApplyTemplate();
                presenter = GetVisualChild<DataGridCellsPresenter>(row);
                if (presenter == null)
                    return null;
            }
            // The presenter holds one cell per column, in the order of grid.Columns.
            int index = grid.Columns.IndexOf(column);
            DataGridCell cell = presenter.ItemContainerGenerator.ContainerFromIndex(index) as DataGridCell;
            if (cell == null)
            {
                grid.ScrollIntoView(row.Item, column);
                cell = presenter.ItemContainerGenerator.ContainerFromIndex(index) as DataGridCell;
            }
            return cell;
        }
    }
}

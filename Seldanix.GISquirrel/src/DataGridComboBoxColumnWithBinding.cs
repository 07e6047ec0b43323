/*
 * Extends the combo box column so that the element built for each cell, both for display and for
 * editing, gets the same ItemsSource binding that was set on the column itself.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Seldanix.GISquirrel
{
	[ComVisible(false)]
	public class DataGridComboBoxColumnWithBinding : DataGridComboBoxColumn
	{
		protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
		{
			FrameworkElement element = base.GenerateEditingElement(cell, dataItem);
			CopyItemsSource(element);

			return element;
		}

		protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
		{
			FrameworkElement element = base.GenerateElement(cell, dataItem);
			CopyItemsSource(element);

			return element;
		}

		private void CopyItemsSource(FrameworkElement element)
		{
			// The column's own binding object is applied to the cell's element, so it is resolved
			// from that element rather than from the column.
			BindingOperations.SetBinding(
				element,
				ItemsControl.ItemsSourceProperty,
				BindingOperations.GetBinding(this, ItemsControl.ItemsSourceProperty)
			);
		}
	} // DataGridComboBoxColumnWithBinding
} // Seldanix.GISquirrel

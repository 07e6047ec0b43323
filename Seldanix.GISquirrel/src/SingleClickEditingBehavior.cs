/*
 * Lets a single left click start editing a DataGrid cell. On mouse up over a writable cell that is
 * not already editing, it focuses and selects the cell or row. It then runs the command of a
 * button inside the cell if it can; if not, it calls BeginEdit with a one-shot
 * PreparingCellForEdit handler that opens a ComboBox drop-down or toggles a CheckBox in the new
 * editor. A template column whose edit and display templates have the same root type is left alone
 * when the click lands on the grid's current cell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class SingleClickEditingBehavior : Behavior<DataGrid>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            if (this.AssociatedObject != null)
                AssociatedObject.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(OnPreviewMouseLeftButtonUp);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
                AssociatedObject.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(OnPreviewMouseLeftButtonUp);
        }

        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DataGrid dg = sender as DataGrid;
            DataGridCell cell = WpfHelpers.TryFindParent<DataGridCell>(e.OriginalSource as DependencyObject);
            // A null cell means the click was not inside a cell, and nothing happens.
            if (dg != null && cell != null && !cell.IsEditing && !cell.IsReadOnly)
            {
                if ((cell.Column as DataGridTemplateColumn) != null)
                {
                    // Prüfen, ob Zelle im Edit-Mode alle Controls enthält, die in der nicht-Edit-Zelle enthalten sind.
                    //   falls ja, zurück und warten, dass der user wirklich editiert.
                    var templCol = cell.Column as DataGridTemplateColumn;
                    var editObj = templCol.CellEditingTemplate?.LoadContent();
                    // Only the root element types of the two templates are compared, using fresh
                    // instances from LoadContent. The early return happens only for the grid's
                    // current cell, so a first click on another cell still goes on.
                    if (editObj == null || editObj.GetType() == templCol.CellTemplate?.LoadContent().GetType())
                        if (cell.Equals(WpfHelpers.GetCell(dg, WpfHelpers.GetRow(dg, dg.CurrentCell.Item), dg.CurrentCell.Column)))
                        {
                            return;
                        }
                }
                if (!cell.IsFocused)
                {
                    cell.Focus();
                }
                // In cell selection modes the cell is selected. In FullRow mode the row of the
                // current item is selected, or the cell's visual parent row when there is no
                // current item.
                if (dg.SelectionUnit != DataGridSelectionUnit.FullRow)
                {
                    if (!cell.IsSelected)
                        cell.IsSelected = true;
                }
                else
                {
                    DataGridRow row = dg.CurrentItem == null ? WpfHelpers.FindVisualParent<DataGridRow>(cell) : WpfHelpers.GetRow(dg, dg.CurrentItem);
                    if (row != null && !row.IsSelected)
                    {
                        row.IsSelected = true;
                    }
                }

                var btn = WpfHelpers.GetVisualChild<Button>(cell);
                if(btn != null)
                {
                    // When the button has no command, or its command cannot run, the click falls
                    // through to BeginEdit.
                    if(btn.Command != null && btn.Command.CanExecute(btn.DataContext))
                    {
                        // A click on the button itself is left to the button's own Click, which
                        // runs the command once.
                        if (WpfHelpers.TryFindParent<Button>(e.OriginalSource as DependencyObject) != btn)
                            btn.Command.Execute(btn.DataContext);
                        return;
                    }
                }
                // One-shot handler: it is hooked just before BeginEdit and unhooks itself on its
                // first call. It must be attached first, because BeginEdit raises
                // PreparingCellForEdit. An edit that is cancelled or fails never raises it, so
                // the handler is unhooked here then.
                dg.PreparingCellForEdit += OnPreparingCellForEdit;
                if (!dg.BeginEdit())
                    dg.PreparingCellForEdit -= OnPreparingCellForEdit;
            }
        }

        /// <summary>
        /// Detaches itself first, so it acts once per BeginEdit. A ComboBox wins over a CheckBox;
        /// the CheckBox toggle is on a nullable bool, so true becomes false and null stays null.
        /// </summary>
        void OnPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            DataGrid dg = sender as DataGrid;
            if (dg != null)
            {
                dg.PreparingCellForEdit -= OnPreparingCellForEdit;
                DataGridCell editCell = WpfHelpers.GetCell(dg, e.Row, e.Column);
                if (editCell != null)
                {
                    ComboBox box = WpfHelpers.GetVisualChild<ComboBox>(editCell);
                    if (box != null)
                    {
                        if (!box.IsDropDownOpen)
                            box.IsDropDownOpen = true;
                    }
                    else
                    {
                        CheckBox chkBox = WpfHelpers.GetVisualChild<CheckBox>(editCell);
                        if(chkBox != null)
                            chkBox.IsChecked = !chkBox.IsChecked;
                    }
                }
            }
        }
    }
}

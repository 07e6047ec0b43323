using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using NpgsqlTypes;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Provide ability to set A DataTemplate on the currently edited row
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class EditingRowHeaderBehavior : Behavior<DataGrid>
    {
        #region EditingRowHeaderTemplate DynamicProperty
        public static readonly DependencyProperty EditingRowHeaderTemplateProperty =
            DependencyProperty.Register("EditingRowHeaderTemplate", typeof(DataTemplate), typeof(EditingRowHeaderBehavior),
                new PropertyMetadata(null, (d, e) =>
                {
                    // The callback runs before and after attach; while AssociatedObject is null
                    // nothing is hooked, and OnAttached adds the handler on its own.
                    var behavior = d as EditingRowHeaderBehavior;

                    // Remove the BeginningEdit handler for the old template
                    if (behavior.AssociatedObject != null)
                    {
                        // Unsubscribing first keeps one handler per grid when the template is
                        // replaced, also the one added in OnAttached when OldValue was null.
                        if (e.OldValue != null || e.NewValue is DataTemplate)
                        {
                            behavior.AssociatedObject.BeginningEdit -= behavior.OnBeginningEdit;
                        }

                        // Add the BeginningEdit handler for the new template
                        if (e.NewValue is DataTemplate)
                        {
                            behavior.AssociatedObject.BeginningEdit += behavior.OnBeginningEdit;
                        }
                    }
                }));

        public DataTemplate EditingRowHeaderTemplate
        {
            get { return (DataTemplate)GetValue(EditingRowHeaderTemplateProperty); }
            set { SetValue(EditingRowHeaderTemplateProperty, value); }
        }
        #endregion // EditingRowHeaderTemplate DynamicProperty

        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject != null)
            {
                AssociatedObject.BeginningEdit += OnBeginningEdit;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject != null)
                AssociatedObject.BeginningEdit -= OnBeginningEdit;
        }

        /// <summary>
        /// Sets the Behaviors HeaderTemplate to the currently selected DataRow
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            DataGrid grid = sender as DataGrid;

            // A null template leaves the header untouched so that templates set by other code stay
            // in place.
            if (grid != null && EditingRowHeaderTemplate != null)
            {
                DataGridRow row = e.Row;

                if (EditingRowHeaderTemplate != null)
                {
                    //Modify the original value on CellEditEnding to the DataTemplate is cleared
                    //once editing is finished.  Without this the edit icon will stay in the row
                    //even when it's no longer in edit mode
                    //The handler removes itself, so one is added and dropped per edit.
                    System.EventHandler<DataGridCellEditEndingEventArgs> clearHeader = null;
                    clearHeader = (s, e2) => { row.HeaderTemplate = null; grid.CellEditEnding -= clearHeader; };
                    grid.CellEditEnding += clearHeader;

                    e.Row.HeaderTemplate = EditingRowHeaderTemplate;
                }
            }
        }
    }
}

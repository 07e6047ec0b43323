/*
 * Puts a configurable DataTemplate into the header of every DataGrid row as the grid prepares that
 * row. The LoadingRow handler is subscribed when the behavior is attached and unsubscribed when it
 * detaches. Changes to the LoadingRowHeaderTemplate dependency property re-wire the same handler
 * while the behavior is attached. The handler itself does nothing while the template is null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;


namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Provide ability to set A DataTemplate on each row as it is loaded
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class LoadingRowHeaderBehavior: Behavior<DataGrid>
    {
        #region LoadingRowHeaderTemplate DynamicProperty
        public static readonly DependencyProperty LoadingRowHeaderTemplateProperty =
            DependencyProperty.Register("LoadingRowHeaderTemplate", typeof(DataTemplate), typeof(LoadingRowHeaderBehavior),
                new PropertyMetadata(null, (d, e) =>
                {
                    // The callback is registered only for this owner type, so d is this behavior.
                    var behavior = d as LoadingRowHeaderBehavior;

                    // Remove the LoadingRow handler for the old template
                    if (behavior.AssociatedObject != null)
                    {
                        // Unsubscribes only when a template was previously set, then resubscribes
                        // below if a new template is given. Setting the template to null therefore
                        // leaves no handler from this path.
                        if (e.OldValue != null)
                        {
                            behavior.AssociatedObject.LoadingRow -= behavior.OnLoadingRow;
                        }

                        // Add the LoadingRow handler for the new template
                        if (e.NewValue is DataTemplate)
                        {
                            behavior.AssociatedObject.LoadingRow += behavior.OnLoadingRow;
                        }
                    }
                }));

        /// <summary>
        /// CLR wrapper over the dependency property, so XAML setters and bindings both go through
        /// GetValue/SetValue and trigger the change callback above.
        /// </summary>
        public DataTemplate LoadingRowHeaderTemplate
        {
            get { return (DataTemplate)GetValue(LoadingRowHeaderTemplateProperty); }
            set { SetValue(LoadingRowHeaderTemplateProperty, value); }
        }
        #endregion // LoadingRowHeaderTemplate DynamicProperty

        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject != null)
            {
                AssociatedObject.LoadingRow += OnLoadingRow;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject != null)
                AssociatedObject.LoadingRow -= OnLoadingRow;
        }

        /// <summary>
        /// Sets the Behaviors HeaderTemplate on the row being loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            // This null check keeps rows untouched while no template is set, even if the handler
            // is still subscribed.
            if (sender is DataGrid && LoadingRowHeaderTemplate != null)
            {
                // A DataGrid also raises LoadingRow when it reuses a recycled row container, so
                // the template is applied again at that point.
                e.Row.HeaderTemplate = LoadingRowHeaderTemplate;
            }
        }
    }
}

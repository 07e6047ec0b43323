/*
 * A behavior for a DataGrid whose DataContext implements IDataErrorInfo. Whenever a binding on the
 * grid updates its target, it looks for any item with a non-empty Error; if one exists, it queues
 * a layout pass and a scroll to the first and then the last item. For a
 * BulkInsertObservableCollection source, it also reruns that check on each Reset notification. One
 * reset handler per grid is kept in a ConditionalWeakTable keyed by the grid, so the same instance
 * can be removed and added again.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Interactivity;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ScrollErrorsIntoViewBehavior : Behavior<DataGrid>
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGrid, NotifyCollectionChangedEventHandler> _resetHandlers =
            new System.Runtime.CompilerServices.ConditionalWeakTable<DataGrid, NotifyCollectionChangedEventHandler>();

        protected override void OnAttached()
        {
            base.OnAttached();
            // TargetUpdated is raised only for bindings that set NotifyOnTargetUpdated, so only
            // those trigger the check.
            if (AssociatedObject != null)
                Binding.AddTargetUpdatedHandler(AssociatedObject, OnBindingTargetUpdated);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
                Binding.RemoveTargetUpdatedHandler(AssociatedObject, OnBindingTargetUpdated);
        }

        private static void OnBindingTargetUpdated(object sender, DataTransferEventArgs e)
        {
            DataGrid dg = sender as DataGrid;
            if (dg != null && dg.DataContext is IDataErrorInfo)
            {
                HandleErrorsInCollection(dg, dg.ItemsSource as IList);
                // Only for BulkInsertObservableCollection, a Reset notification re-runs the check.
                // Other collection changes do not. The grid's one handler is removed before it is
                // added, so repeated updates do not pile handlers up.
                if (dg.ItemsSource?.GetType().IsGenericType == true && typeof(BulkInsertObservableCollection<>).Equals(dg.ItemsSource.GetType().GetGenericTypeDefinition()))
                {
                    // GetValue creates the handler on the first call and returns the same instance
                    // later, so the -= below finds it.
                    NotifyCollectionChangedEventHandler onReset = _resetHandlers.GetValue(dg, g => (sc, ec) => { if (ec.Action == NotifyCollectionChangedAction.Reset) HandleErrorsInCollection(g, g.ItemsSource as IList); });
                    (dg.ItemsSource as INotifyCollectionChanged).CollectionChanged -= onReset;
                    (dg.ItemsSource as INotifyCollectionChanged).CollectionChanged += onReset;
                }
            }
        }

        private static void HandleErrorsInCollection(DataGrid dg, IList items)
        {
            // The items must implement IDataErrorInfo, because each one is cast. A null item is
            // skipped by the null-conditional access.
            if (items != null && items.Count > 0)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (!string.IsNullOrEmpty(((IDataErrorInfo)items[i])?.Error))
                    {
                        // Background priority lets pending layout and binding work finish before
                        // the scroll runs.
                        dg.Dispatcher.BeginInvoke(
                                new Action(() =>
                                {
                                    dg.UpdateLayout();
                                    dg.ScrollIntoView(dg.Items[0]);
                                    dg.ScrollIntoView(dg.Items[dg.Items.Count - 1]);
                                }), DispatcherPriority.Background);
                        // The scan stops at the first item with an error, so at most one scroll is
                        // queued per check.
                        break;
                    }
                }
            }
        }
    }
}

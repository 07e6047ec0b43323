using System;
using System.Linq;
using System.Windows.Interactivity;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows.Data;


namespace Seldanix.GISquirrel
{
    /// <summary>
    /// An attached Behavior to sort a ListViews datasource on Header clicks
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ListViewSortBehavior : Behavior<ListView>
    {
        //Caches the last clicked header and sort direction
        GridViewColumnHeader _lastHeaderClicked = null;
        /// <summary>
        /// Used together with _lastHeaderClicked: clicking the same header again flips this value,
        /// while clicking a different header resets it to Ascending.
        /// </summary>
        ListSortDirection _lastDirection = ListSortDirection.Ascending;

        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject != null)
            {
                // Attached as a routed handler on the ListView, so header button clicks bubble up
                // to it and no per-header wiring is needed.
                AssociatedObject.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnColumnHeaderClick));
                // TargetUpdated fires only for bindings with NotifyOnTargetUpdated set. When it
                // fires, the last sort is applied again after the ItemsSource changes.
                Binding.AddTargetUpdatedHandler(AssociatedObject, OnTargetUpdated);
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject != null)
            {
                AssociatedObject.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnColumnHeaderClick));
                Binding.RemoveTargetUpdatedHandler(AssociatedObject, OnTargetUpdated);
            }
        }

        #region HeaderTemplateAscending property
        /// <summary>
        /// DataTemplate to enable renderingof a Sort up Arrow. Customize with your own Arrow template
        /// </summary>
        public DataTemplate HeaderTemplateAscending
        {
            get;
            set;
        }

        #endregion // HeaderTemplateAscending property


        #region HeaderTemplateDescending property
        /// <summary>
        /// DataTemplate to enable renderingof a Sort Down Arrow. Customize with your own Arrow template
        /// </summary>
        public DataTemplate HeaderTemplateDescending
        {
            get;
            set;
        }
        #endregion // HeaderTemplateDescending property

        /// <summary>
        /// Toggle the sort direction on the Listview column header that has been clicked
        /// and enable the application of Arrows (ie HeaderTemplateAscending / HeaderTemplateDescending)
        /// by applying the datatemplate to the column headers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is GridViewColumnHeader)
            {
                GridViewColumnHeader columnHeader = e.OriginalSource as GridViewColumnHeader;

                if (columnHeader != null)
                {
                    // The padding header fills the space to the right of the last column and has
                    // no Column, so clicks on it are ignored.
                    if (!columnHeader.Role.Equals(GridViewColumnHeaderRole.Padding))
                    {
                        ListSortDirection direction = ListSortDirection.Ascending;

                        if (columnHeader.Equals(_lastHeaderClicked))
                        {
                            direction = _lastDirection.Equals(ListSortDirection.Ascending) ? ListSortDirection.Descending : ListSortDirection.Ascending;
                        }
                        else
                        {
                            direction = ListSortDirection.Ascending;
                        }

                        // Only columns that use DisplayMemberBinding give a sort path; a column
                        // with a CellTemplate gives null. A binding that is not of type Binding
                        // throws InvalidCastException.
                        string sortBy = ((Binding)columnHeader.Column.DisplayMemberBinding)?.Path?.Path;

                        //Apply the sort
                        Sort(sortBy, direction);

                        if (direction.Equals(ListSortDirection.Ascending))
                        {
                            columnHeader.Column.HeaderTemplate = HeaderTemplateAscending;
                        }
                        else
                        {
                            columnHeader.Column.HeaderTemplate = HeaderTemplateDescending;
                        }

                        // Remove arrow from previously sorted header 
                        if (_lastHeaderClicked != null && !_lastHeaderClicked.Equals(columnHeader))
                        {
                            // Only one header shows an arrow at a time.
                            _lastHeaderClicked.Column.HeaderTemplate = null;
                        }

                        _lastHeaderClicked = columnHeader;
                        _lastDirection = direction;
                    }
                }
            }
        }

        private void OnTargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (_lastHeaderClicked != null)
            {
                // As in the click handler, a sorted column without DisplayMemberBinding gives null.
                Sort(((Binding)_lastHeaderClicked.Column.DisplayMemberBinding)?.Path?.Path, _lastDirection);
            }
        }

        private void Sort(string sortBy, ListSortDirection direction)
        {
            // Sorting goes through the default view shared by every control bound to the same
            // ItemsSource, so they all see the new order.
            ICollectionView dataView = CollectionViewSource.GetDefaultView(AssociatedObject.ItemsSource);
            // No ItemsSource, no view: nothing to sort.
            if (dataView == null)
                return;

            // The sort is replaced, not stacked, so only one column is sorted at a time.
            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }
    }
}

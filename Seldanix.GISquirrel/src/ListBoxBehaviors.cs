/*
 * Lets a ListBox run an ICommand on double-click through an attached property. Setting the
 * property hooks a MouseDoubleClick handler and clearing it unhooks it; the handler reads the
 * current command at click time and executes it with a null parameter, ignoring double-clicks that
 * land on the list's scroll bar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public class ListBoxBehaviors
    {
        public static DependencyProperty ListBoxDoubleClickCommandProperty = DependencyProperty.RegisterAttached(
            "ListBoxDoubleClickCommand",
            typeof(ICommand),
            typeof(ListBoxBehaviors),
            new FrameworkPropertyMetadata((ICommand)null,
                new PropertyChangedCallback(ListBoxDoubleClickCommandChanged)));

        public static void SetListBoxDoubleClickCommand(DependencyObject d, ICommand value)
        {
            d.SetValue(ListBoxDoubleClickCommandProperty, value);
        }

        public static ICommand GetListBoxDoubleClickCommand(DependencyObject d)
        {
            return (ICommand)d.GetValue(ListBoxDoubleClickCommandProperty);
        }

        private static void ListBoxDoubleClickCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ListBox lb = d as ListBox;

            if (lb != null)
            {
                // Only the null to non-null transition and its reverse change the subscription, so
                // swapping one command for another keeps the single handler. Unsubscribing works
                // because a new delegate to the same static method compares equal.
                if (e.NewValue != null && e.OldValue == null)
                {
                    lb.MouseDoubleClick += new MouseButtonEventHandler(OnMouseDoubleClick);
                }
                else if (e.NewValue == null && e.OldValue != null)
                {
                    lb.MouseDoubleClick -= new MouseButtonEventHandler(OnMouseDoubleClick);
                }
            }
        }

        private static void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListBox lb = sender as ListBox;

            if (lb != null)
            {
                ScrollBar sb = WpfHelpers.GetVisualChild<ScrollBar>(lb);
                var scrollBarEventOrigin = WpfHelpers.GetVisualParent<ScrollBar>(e.OriginalSource as UIElement);
                // The command runs unless the list box has a ScrollBar and the click source lies
                // under one; CanExecute is not consulted.
                if (sb == null || scrollBarEventOrigin == null)
                {
                    ICommand command = (ICommand)lb.GetValue(ListBoxDoubleClickCommandProperty);
                    command.Execute(null);
                }
            }
        }
    }
}

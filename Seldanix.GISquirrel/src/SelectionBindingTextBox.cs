/*
 * Exposes a text box's caret and selection as two bindable dependency properties. Setting either
 * property selects that range in the box. A selection change made in the box writes both
 * properties, and they flow back to their bindings two-way by default. A flag stops the write-back
 * from calling Select again.
 */
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// A TextBox whose caret position and selection length can be bound (TextBox.SelectionStart
    /// and SelectionLength are not dependency properties).
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class SelectionBindingTextBox : TextBox
    {
        public static readonly DependencyProperty BindableSelectionStartProperty = DependencyProperty.Register(
            "BindableSelectionStart", typeof(int), typeof(SelectionBindingTextBox),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBindableSelectionChanged));

        public static readonly DependencyProperty BindableSelectionLengthProperty = DependencyProperty.Register(
            "BindableSelectionLength", typeof(int), typeof(SelectionBindingTextBox),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBindableSelectionChanged));

        public int BindableSelectionStart
        {
            get { return (int)GetValue(BindableSelectionStartProperty); }
            set { SetValue(BindableSelectionStartProperty, value); }
        }

        public int BindableSelectionLength
        {
            get { return (int)GetValue(BindableSelectionLengthProperty); }
            set { SetValue(BindableSelectionLengthProperty, value); }
        }

        /// <summary>
        /// This flag is set while OnSelectionChanged copies the box's selection out. Without it,
        /// writing the start first would call Select with the new start and the old length. For
        /// example, a selection made at 2 with length 3, after 0 and 0, would collapse to length 0.
        /// </summary>
        private bool _changingSelection;

        private static void OnBindableSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBox = (SelectionBindingTextBox)d;
            if (textBox._changingSelection)
                return;
            // Each call uses both current values, so changing only one property reuses the other
            // one's present value. Setting the start and then the length selects twice.
            textBox.Select(textBox.BindableSelectionStart, textBox.BindableSelectionLength);
        }

        protected override void OnSelectionChanged(RoutedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // The flag must be set before the two writes and cleared after them, so that later
            // changes coming from the binding still reach Select.
            _changingSelection = true;
            BindableSelectionStart = SelectionStart;
            BindableSelectionLength = SelectionLength;
            _changingSelection = false;
        }
    }
}

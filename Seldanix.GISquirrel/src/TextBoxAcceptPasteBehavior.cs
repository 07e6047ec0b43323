/*
 * Makes Paste always available on an attached TextBox. Pasting replaces the whole text with the
 * clipboard text and pushes it to the binding source at once. Both handlers are preview handlers,
 * so they run before the TextBox's own command handling, and marking them handled stops the
 * default paste.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class TextBoxAcceptPasteBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
            {
                CommandManager.AddPreviewCanExecuteHandler(AssociatedObject, OnPreviewCanExecute);
                CommandManager.AddPreviewExecutedHandler(AssociatedObject, OnPreviewExecuted);
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
            {
                CommandManager.RemovePreviewCanExecuteHandler(AssociatedObject, OnPreviewCanExecute);
                CommandManager.RemovePreviewExecutedHandler(AssociatedObject, OnPreviewExecuted);
            }
        }

        /// <summary>
        /// Reports Paste as executable whatever the TextBox's own state is.
        /// </summary>
        static void OnPreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Paste)
            {
                e.CanExecute = true;
                e.Handled = true;
            }
        }

        static void OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // When the clipboard holds no text, the event is not marked handled and normal
            // handling continues. Otherwise the full text is replaced rather than inserted at the
            // caret, and UpdateSource pushes it even if the binding would update only on lost
            // focus.
            if(e.Command == ApplicationCommands.Paste && sender is TextBox && Clipboard.ContainsText())
            {
                (sender as TextBox).Text = Clipboard.GetText();
                (sender as TextBox).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                e.Handled = true;
            }
        }
    }
}

/*
 * Forwards each command executed in the SQL text box to the SqlScriptViewModel in DataContext,
 * with the Text binding's path and current text.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]	
    public partial class SqlScriptWindow : GISquirrelWindow
    {
        public SqlScriptWindow()
        {
            this.InitializeComponent();

            // Passing true also delivers commands the TextBox has already marked handled, such as
            // its own editing commands.
            TextBoxSql.AddHandler(CommandManager.ExecutedEvent, new ExecutedRoutedEventHandler(TextBoxSql_Executed), true);
        }

        private void TextBoxSql_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            TextBox txt = sender as TextBox;
            if (txt != null)
            {
                Binding binding = BindingOperations.GetBinding(txt, TextBox.TextProperty);
                // Without a Text binding, the view model receives null for both path and text.
                if (binding != null)
                {
                    ((SqlScriptViewModel)this.DataContext).ViewEvents(this, _windowHandle, binding.Path.Path, txt.Text);
                    return;
                }
                ((SqlScriptViewModel)this.DataContext).ViewEvents(this, _windowHandle, null, null);
            }
        }
    }
}

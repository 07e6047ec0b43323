/*
 * WPF code-behind; its constructor only loads the paired XAML markup.
 */
using System.Windows;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Interaction logic for QueryBuilderWindow.xaml
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class QueryBuilderWindow : GISquirrelWindow
    {

        public QueryBuilderWindow()
        {
            // Builds the XAML-declared controls; named elements stay null until it runs.
            InitializeComponent();
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Base of the add-in's windows: hands the window and its handle to its view model, takes its
    /// title from the view model's WindowTitle, and opens the window's help page on F1.
    /// </summary>
    [ComVisible(false)]
    public class GISquirrelWindow : Window
    {
        protected IntPtr _windowHandle;

        public GISquirrelWindow()
        {
            SourceInitialized += (s, e) =>
            {
                _windowHandle = new WindowInteropHelper(this).Handle;
                SetViewModel();
            };
            DataContextChanged += (s, e) => SetViewModel();
        }

        static GISquirrelWindow()
        {
            // HelpProvider's static constructor registers F1 for every element.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(HelpProvider).TypeHandle);
        }

        private void SetViewModel()
        {
            var viewModel = DataContext as ViewModelBase;
            if (viewModel == null)
                return;
            SetBinding(TitleProperty, new Binding("WindowTitle"));
            viewModel.ViewEvents(this, _windowHandle, null, null);
        }
    }
}

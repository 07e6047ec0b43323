using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Base of the view models: property change notification, the window title and display name,
    /// and the window (with its handle) that shows the view model.
    /// </summary>
    [ComVisible(false)]
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The system DPI (SystemParameters.Dpi is not public).
        /// </summary>
        protected static readonly PropertyInfo _dpiProp = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);

        protected Window _window;
        protected IntPtr _windowHandle;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual string WindowTitle
        {
            get { return Properties.Resources.ApplicationName; }
        }

        public virtual string DisplayName { get; protected set; }

        /// <summary>
        /// Called by the window with itself and its handle; keeps both for the view model's dialogs.
        /// </summary>
        public virtual void ViewEvents(Window window, IntPtr windowHandle, string eventName, object eventArgs)
        {
            _window = window;
            _windowHandle = windowHandle;
        }

        public void Dispose()
        {
            PropertyChanged = null;
            _window = null;
        }
    }
}

using System;
using System.Windows;
using System.Windows.Interop;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Shows the database type and connection dialogs. Each dialog is owned by the given window,
    /// else by the given handle, else by the application's main window.
    /// </summary>
    internal static class SelectDatabase
    {
        /// <summary>
        /// Returns the chosen type, or Unknown when the dialog is cancelled.
        /// </summary>
        internal static DatabaseType GetDatabaseType(IApplication app, Window owner, IntPtr ownerHandle)
        {
            DatabaseType dbType = DatabaseType.Unknown;
            var window = new SelectDatabaseTypeWindow();
            var viewModel = new SelectDatabaseTypeViewModel();
            viewModel.CloseWindow += connType =>
            {
                dbType = connType;
                window.Close();
            };
            window.DataContext = viewModel;
            ShowDialog(window, app, owner, ownerHandle);
            return dbType;
        }

        /// <summary>
        /// Returns the new or changed connection file, or null when the dialog is cancelled or
        /// fails, or when there is no dialog for the type.
        /// </summary>
        internal static ConnectionFile GetDatabaseConnection(IApplication app, DatabaseType dbType, Window owner, IntPtr ownerHandle,
            ConnectionFile connFile = null, string parentDir = null)
        {
            ConnectionFile connection = null;
            Window window;
            switch (dbType)
            {
                case DatabaseType.PostGis:
                    var pgsqlWindow = new ConnectPgsqlWindow();
                    var pgsqlViewModel = new ConnectPgsqlViewModel(connFile, parentDir);
                    pgsqlViewModel.CloseConnectPgsqlWindowEvent += connectionFile =>
                    {
                        connection = connectionFile;
                        pgsqlWindow.Close();
                    };
                    pgsqlWindow.DataContext = pgsqlViewModel;
                    window = pgsqlWindow;
                    break;
                case DatabaseType.MssqlSpatial:
                case DatabaseType.MssqlNonSpatial:
                    var mssqlWindow = new ConnectMssqlWindow();
                    var mssqlViewModel = new ConnectMssqlViewModel(app, connFile, parentDir);
                    mssqlViewModel.CloseConnectMssqlWindowEvent += connectionFile =>
                    {
                        connection = connectionFile;
                        mssqlWindow.Close();
                    };
                    mssqlWindow.DataContext = mssqlViewModel;
                    window = mssqlWindow;
                    break;
                default:
                    return null;
            }
            ShowDialog(window, app, owner, ownerHandle);
            return connection;
        }

        private static void ShowDialog(Window window, IApplication app, Window owner, IntPtr ownerHandle)
        {
            if (owner != null)
                window.Owner = owner;
            else if (ownerHandle != IntPtr.Zero)
                new WindowInteropHelper(window).Owner = ownerHandle;
            else if (app != null)
                new WindowInteropHelper(window).Owner = new IntPtr(app.hWnd);
            window.ShowDialog();
        }
    }
}

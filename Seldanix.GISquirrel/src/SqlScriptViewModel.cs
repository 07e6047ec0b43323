/*
 * The constructor opens the connection once to read the schema list, decide between a new and an
 * existing view, and load an existing view's SQL text, then closes it. Each command then opens and
 * closes its own connection through RunOnConnection, which turns any exception into a message
 * string. The window that ViewEvents stores is the owner of every message box. OK changes the
 * stored feature class only after the view was created, then raises the close event with it;
 * Cancel raises the same event with null.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Writes a new SQL view, or changes the one the feature class reads from, in the feature
    /// class's database. On OK the view is created and becomes the feature class's data source.
    /// </summary>
    [ComVisible(false)]
    public class SqlScriptViewModel : ViewModelBase
    {
        /// <summary>
        /// Listeners receive the changed feature class after a successful OK, and null on Cancel.
        /// </summary>
        internal delegate void CloseSQLScriptWindowEventEventHandler(DbFeatureClass dbFClass);
        internal event CloseSQLScriptWindowEventEventHandler CloseSQLScriptWindowEvent;

        /// <summary>
        /// The same object the caller passed in; OK sets its data source fields directly.
        /// </summary>
        private DbFeatureClass _dbFeatureClass;
        private DbBaseClass _db;

        public SqlScriptViewModel(IApplication application, ref DbFeatureClass dbFClass)
        {
            _dbFeatureClass = dbFClass;
            _db = DbFactory.CreateDb(dbFClass.ConnectionFile);
            // The view goes in the feature class's current data source schema, or the user's
            // default schema when that is empty. For example, with DataSourceSchema "" and
            // UserDefaultSchema "gis", ViewSchema is "gis".
            ViewSchema = string.IsNullOrEmpty(dbFClass.DataSourceSchema) ? dbFClass.UserDefaultSchema : dbFClass.DataSourceSchema;
            _db.OpenConnection();
            // The finally block closes the connection even when reading the schemas or the view
            // definition throws.
            try
            {
                Schemas = _db.GetSchemas();
                // A data source that is a view is edited; anything else starts a new view.
                IsNewView = string.IsNullOrEmpty(dbFClass.DataSource) || _db.GetDataSourceType(dbFClass) != DbFeatureClass.DataSourceTypeEnum.View;
                if (!IsNewView)
                {
                    // The existing view is edited under its own name, and its definition is read
                    // from ViewSchema.
                    ViewName = dbFClass.DataSource;
                    Sql = _db.GetViewDefinition(ViewSchema, ViewName);
                }
            }
            finally
            {
                _db.CloseConnection();
            }
        }

        public override string WindowTitle
        {
            get { return IsNewView ? "New SQL View" : "Edit SQL View"; }
        }

        internal bool IsNewView { get; private set; }

        public DataTable Schemas { get; private set; }

        public string ViewSchema { get; set; }

        public string ViewName { get; set; }

        public string Sql { get; set; }

        /// <summary>
        /// Commands the SQL box runs itself, such as paste, pass its text here.
        /// </summary>
        public override void ViewEvents(Window window, IntPtr windowHandle, string propertyName, object propertyValue)
        {
            // The base class keeps the window and its handle, which the commands use as the owner
            // of their message boxes.
            base.ViewEvents(window, windowHandle, propertyName, propertyValue);
            if (propertyName == nameof(Sql))
                Sql = propertyValue as string;
        }

        public ICommand VerifyCommand
        {
            get
            {
                // Each get builds a new RelayCommand. It can run only while there is SQL text.
                return new RelayCommand(param =>
                {
                    string message = RunOnConnection(() => _db.VerifySyntax(Sql));
                    // An empty message means VerifySyntax passed; any other text is either its
                    // error or the message of an exception.
                    if (string.IsNullOrEmpty(message))
                        MessageBox.Show(_window, "SQL syntax verified against the data source.", Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        MessageBox.Show(_window, message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                },
                param => !string.IsNullOrEmpty(Sql));
            }
        }

        public ICommand OkCommand
        {
            get
            {
                // It can run only when both the SQL text and the view name are set.
                return new RelayCommand(param =>
                {
                    string message = RunOnConnection(() => _db.CreateView(Sql, ViewSchema, ViewName));
                    // On failure the window stays open and the feature class is left unchanged.
                    if (!string.IsNullOrEmpty(message))
                    {
                        MessageBox.Show(_window, message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // The feature class is pointed at the new view only after CreateView
                    // succeeded, and before listeners are told.
                    _dbFeatureClass.DataSourceSchema = ViewSchema;
                    _dbFeatureClass.DataSource = ViewName;
                    _dbFeatureClass.DataSourceType = DbFeatureClass.DataSourceTypeEnum.View;
                    CloseSQLScriptWindowEvent?.Invoke(_dbFeatureClass);
                },
                param => !string.IsNullOrEmpty(Sql) && !string.IsNullOrEmpty(ViewName));
            }
        }

        public ICommand CancelCommand
        {
            // Passing null tells the listener that nothing was changed.
            get { return new RelayCommand(param => CloseSQLScriptWindowEvent?.Invoke(null)); }
        }

        /// <summary>
        /// Returns the message of the call, or of the exception it throws.
        /// </summary>
        private string RunOnConnection(Func<string> call)
        {
            try
            {
                // Opening the connection inside the try means a failed open also comes back as a
                // message, and CloseConnection still runs.
                _db.OpenConnection();
                return call();
            }
            catch (Exception e)
            {
                return e.Message;
            }
            finally
            {
                _db.CloseConnection();
            }
        }
    }
}

/*
 * Backs a WPF dialog that creates or edits a SQL Server connection file. Every bound property
 * reads and writes one shared ConnectionFile object, _connection, and commands fill the server and
 * database combo boxes, pick the file path, and confirm or cancel. The constructor seeds
 * _connection either from a passed-in file, which also locks the file path, or from the last-used
 * connection file named in settings. Ok first tests the connection and checks the metadata table,
 * then writes the file, records it as last used and raises CloseConnectMssqlWindowEvent with the
 * connection. Cancel, a missing metadata table or a SqlException raise the event with null
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Data;
using System.Data.Sql;
using System.Threading;
using System.ComponentModel;
using ESRI.ArcGIS.Framework;
using System.Data.SqlClient;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Some of these CanExecute methods only ensure that the a textbox contains text, not whether the given text
    /// is valid.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ConnectMssqlViewModel : ViewModelBase, IDataErrorInfo
    {
        private IApplication _app;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _fileCommand;

        /// <summary>
        /// Handlers receive the saved connection on success, or null when the dialog closes without
        /// one.
        /// </summary>
        internal delegate void CloseConnectMssqlWindowEventHandler(ConnectionFile connectionFile);

        internal event CloseConnectMssqlWindowEventHandler CloseConnectMssqlWindowEvent;

        /// <summary>
        /// Filled by LoadServers on a worker thread; it is replaced with a new list rather than
        /// cleared.
        /// </summary>
        private List<string> _servers = new List<string>();
        /// <summary>
        /// Replaced wholesale by LoadDatabases only after a successful query, so a failed load
        /// keeps the previous list.
        /// </summary>
        private List<string> _databases = new List<string>();

        /// <summary>
        /// The single object behind all bound properties; SetDefaults may swap it for a passed-in
        /// or loaded file, so members always go through the field rather than caching it.
        /// </summary>
        private ConnectionFile _connection = new ConnectionFile();

        /// <summary>
        /// When set, it replaces the folder of a reused last-used file and becomes the browse
        /// dialog's starting folder.
        /// </summary>
        private string _parentDirectory = null;

        /// <summary>
        /// Cleared when an existing file is being edited; CanBrowseFile returns it, which disables
        /// FileCommand.
        /// </summary>
        private bool _canChangeFile = true;

        /// <param name="connFile">Pass in a connection file if you want to set the 
        /// dialog's text boxes with existing data.</param>
        public ConnectMssqlViewModel(IApplication application, ConnectionFile connFile = null, string parentDirectory = null)
        {
            _app = application;
            // Must be assigned before SetDefaults runs, because SetDefaults uses it to relocate
            // the last-used file.
            _parentDirectory = parentDirectory;
            SetDefaults(connFile);
        }

        /// <summary>
        /// Takes one of two paths. When editing, a passed-in file that has a database is adopted
        /// and its database list loaded. For a new connection, the last-used file is reused if it
        /// exists and is a SQL Server type. Any exception is swallowed, so the dialog opens with
        /// whatever state had been reached.
        /// </summary>
        private void SetDefaults(ConnectionFile connFile = null)
        {
            try
            {
                // Set on the fresh object first; if a loaded or passed-in file replaces it, that
                // file keeps its own type.
                _connection.DatabaseType = DatabaseType.MssqlSpatial;
                if (connFile != null)
                {
                    // Runs before the database check, so even a passed-in file with an empty
                    // database locks the browse button while the fresh, empty connection stays in
                    // place.
                    _canChangeFile = false;                    

                    // Load from connection file (Used to edit and existing connect)
                    if (!string.IsNullOrEmpty(connFile.Database))
                    {
                        _connection = connFile;                        
                        // Connects with the adopted server and credentials; on failure it shows a
                        // message box while the dialog is still being constructed.
                        LoadDatabases();
                    }
                }
                else 
                {
                    // File.Exists returns false for a null or empty setting, so a first run falls
                    // through to the fresh connection.
                    if (File.Exists(Properties.Settings.Default.LastUsedConnectionFile))
                    {
                        ConnectionFile connectionFile = new ConnectionFile(Properties.Settings.Default.LastUsedConnectionFile, false);

                        // A last-used file of any other database type is ignored and the fresh
                        // connection stays.
                        if (connectionFile.DatabaseType == DatabaseType.MssqlNonSpatial ||
                            connectionFile.DatabaseType == DatabaseType.MssqlSpatial)
                        {
                            _connection = connectionFile;
                            if (!string.IsNullOrEmpty(_parentDirectory) && _connection != null)
                            {
                                // Keeps the file name but moves it, e.g. C:\old\site with parent
                                // D:\new becomes D:\new\site.
                                _connection.File = Path.Combine(_parentDirectory, Path.GetFileName(_connection.File));
                            }
                        }
                    }

                    // Cleared whether a file was loaded or not, so CanOk stays false until the
                    // user picks a database; the reused file's database is not kept.
                    _connection.Database = string.Empty;
                }
            }
            catch
            {
            }
        }

        public override string WindowTitle
        {
            get { return "Microsoft SQL Server Connection"; }
        }

        /// <summary>
        /// Ok button.
        /// </summary>
        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    // WPF re-evaluates this predicate when commands are requeried, which the
                    // validation indexer triggers on every lookup.
                    _okCommand = new RelayCommand(OkCommandClick, (param) => (CanOk));
                }

                return _okCommand;
            }
        }

        /// <summary>
        /// A plain SqlConnection is opened first, so a bad server or bad credentials surface as a
        /// SqlException before DbFactory is involved. Only after the metadata check passes is
        /// anything written or saved. Exceptions other than SqlException are not caught here and
        /// propagate to the caller.
        /// </summary>
        private void OkCommandClick(object param)
        {
             try
             {
                 // Make sure we can connect to the database before doing anything else.
                 using (SqlConnection testConnection = new SqlConnection(_connection.ConnectionString))
                 {
                     testConnection.Open();
                     testConnection.Close();

                     DbBaseClass db = DbFactory.CreateDb(_connection);
                     try
                     {
                         db.OpenConnection();

                         // The detected type replaces the MssqlSpatial default from SetDefaults,
                         // so the written file records what db reports.
                         _connection.DatabaseType = db.DatabaseType();
                         if (GISquirrelUtilities.CheckMetadataTable(db, true))
                         {
                             // Written before settings are updated, so LastUsedConnectionFile is
                             // only saved once the write has returned.
                             _connection.WriteConnectionFile(null);

                             // Stored as the enum member's name, e.g. "MssqlSpatial", rather than
                             // its numeric value.
                             Properties.Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), db.DatabaseType());
                             Properties.Settings.Default.LastUsedConnectionFile = _connection.File;
                             Properties.Settings.Default.Save();

                             // Handlers run while db is still open; the finally block closes it
                             // afterwards.
                             CloseConnectMssqlWindowEvent?.Invoke(_connection);
                         }
                         else
                         {
                             // metadata table is missing!
                             CloseConnectMssqlWindowEvent?.Invoke(null);
                         }
                     }
                     finally
                     {
                         // Runs whether the metadata check, the file write or an event handler
                         // throws.
                         db.CloseConnection();
                     }
                 }
            }
            catch (SqlException mssqlException)
            {
                System.Windows.MessageBox.Show(@"SQL Server responded with an error: " + mssqlException.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                // The dialog is closed with null after the error, so the user reopens it to retry.
                CloseConnectMssqlWindowEvent?.Invoke(null);
            }
        }

        /// <summary>
        /// True if all required text boxes contain text.
        /// </summary>
        private bool CanOk 
        {
            get
            {
                // Username and password count only under database authentication. For example,
                // database authentication with a username but an empty password gives false, while
                // Windows authentication with both empty can still give true.
                return
                    !string.IsNullOrEmpty(_connection.Server) &&
                    !string.IsNullOrEmpty(_connection.Database) &&
                    !string.IsNullOrEmpty(_connection.File) &&
                    !(_connection.AuthenticationType == AuthenticationType.DatabaseAuthentication &&
                      (string.IsNullOrEmpty(_connection.Password) || 
                       string.IsNullOrEmpty(_connection.Username)
                      )
                    );
            }
        }

        #region Cancel Command

        /// <summary>
        /// Property accessor for the cancel command.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(CancelCommandClick);
                }

                return _cancelCommand;
            }
        }

        /// <summary>
        /// Fires when the cancel button is clicked.
        /// </summary>
        /// <param name="param"></param>
        private void CancelCommandClick(object param)
        {
            // Null is the same signal the Ok path sends on failure, so handlers treat cancel and
            // failure alike.
            CloseConnectMssqlWindowEvent?.Invoke(null);
        }

        #endregion

        #region Server Logic

        /// <summary>
        /// Property accessor for the server logic.
        /// </summary>
        public string Server
        {
            get
            {
                return _connection.Server;
            }
            set
            {
                // No change notification is raised; CanOk picks up the new value on the next
                // command requery.
                if (_connection != null && value != _connection.Server)
                {
                    _connection.Server = value;
                }
            }
        }

        /// <summary>
        /// Property accessor for the servers that show up in the combobox.
        /// </summary>
        public string[] Servers
        {
            get
            {
                // Returns a new array on each call; the setter ignores input, so the list only
                // changes through LoadServers.
                return _servers.ToArray();
            }
            set
            {
                //Nothing.
            }
        }

        #region LoadServers Command

        /// <summary>
        /// Load servers command.
        /// </summary>
        public ICommand LoadServersCommand
        {
            get
            {
                // A new command is built on every get and has no CanExecute, so the button is
                // always enabled.
                return new RelayCommand
                ((o) => 
                    {
                        LoadServers();
                    }
                );
            }
        }

        /// <summary>
        /// Fires when the load servers button is clicked.
        /// </summary>
        private void LoadServers()
        {
            // Enumerates only while the list is empty, so once servers are found further clicks do
            // nothing. The worker thread is joined on the calling thread, so the dialog blocks for
            // up to a minute under the wait cursor.
            if (_servers == null || !_servers.Any())
            {
                try
                {
                    // Change the mouse cursor to a wait cursor.
                    if (_window != null)
                    {
                        _window.Cursor = Cursors.Wait;
                    }

                    // Reset the servers to be a new list copy of preloaded servers.
                    if (_servers == null)
                    {
                        // Guarantees the lock target used by the worker thread is not null.
                        _servers = new List<string>();
                    }

                    // Build a thread method to retrieve the data sources.
                    Thread t = new Thread(new ThreadStart(() =>
                    {
                        // Get a list of SQL Server Instances that are advertised on the network.
                        try
                        {
                            lock (_servers)
                            {
                                // GetDataSources queries the network for advertised instances and
                                // may take a long time.
                                DataTable data = SqlDataSourceEnumerator.Instance.GetDataSources();
                                _servers = new List<string>();
                                foreach (DataRow row in data.Rows)
                                {
                                    string instance = row["InstanceName"].ToString();
                                    // ServerName "HOST" with InstanceName "SQLEXPRESS" becomes
                                    // "HOST\SQLEXPRESS"; an empty instance gives just "HOST".
                                    _servers.Add(row["ServerName"].ToString() + (string.IsNullOrEmpty(instance) ? "" : @"\" + instance));
                                }
                            }
                        }
                        catch
                        {
                        }
                    }));

                    // Start the thread. If it hasn't finished in 1 minute then abort it.
                    t.Start();
                    // Waits at most one minute; if the thread is still running it is aborted, and
                    // the notification below still fires with whatever _servers holds.
                    t.Join(new TimeSpan(0, 1, 0));
                    if (t.IsAlive)
                    {
                        t.Abort();
                    }

                    // Notify the UI to reset its data binding for the combobox.
                    OnPropertyChanged("Servers");
                }
                catch (Exception ex)
                {
                    // Change the mouse cursor back to normal.
                    if (_window != null)
                    {
                        _window.Cursor = Cursors.Arrow;
                    }

                    System.Windows.MessageBox.Show(@"SQL Server responded with an error: " + ex.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                    // An empty list lets the next click retry enumeration.
                    _servers = new List<string>();
                }
                finally
                {
                    // Change the mouse cursor back to normal.
                    if (_window != null)
                    {
                        _window.Cursor = Cursors.Arrow;
                        // Brings the dialog back to the foreground after the blocking wait.
                        _window.Activate();
                    }
                }
            }
        }

        #endregion

        #endregion

        #region Authentication Logic

        /// <summary>
        /// Property accessor for the Windows Authentication radio button.
        /// </summary>
        public bool WindowsAuthentication
        {
            get
            {
                // Any authentication type other than DatabaseAuthentication counts as Windows
                // authentication.
                return !(_connection.AuthenticationType == AuthenticationType.DatabaseAuthentication);
            }
            set
            {
                if (value)
                {
                    _connection.AuthenticationType = AuthenticationType.WindowsAuthentication;
                }
                else
                {
                    _connection.AuthenticationType = AuthenticationType.DatabaseAuthentication;
                }

                // Notify the UI to bind to the correct radio button.
                OnPropertyChanged("SQLServerAuthentication");
                // Both radio buttons are views of one field, so changing either must refresh both.
                OnPropertyChanged("WindowsAuthentication");
            }
        }

        /// <summary>
        /// Property accessor for the SQL Server Authentication radio button.
        /// </summary>
        public bool SQLServerAuthentication
        {
            get
            {
                return (_connection.AuthenticationType == AuthenticationType.DatabaseAuthentication);
            }
            set
            {
                // Delegates so the type change and both notifications happen in one place.
                WindowsAuthentication = !value;
            }
        }

        /// <summary>
        /// Property accessor for the Username logic.
        /// </summary>
        public string Username
        {
            get
            {
                return _connection.Username;
            }
            set
            {
                // No notification is raised; the validation indexer's requery keeps the Ok
                // button's state current.
                _connection.Username = value;
            }
        }

        /// <summary>
        /// Property accessor for the Password logic.
        /// </summary>
        public string Password
        {
            get
            {
                return _connection.Password;
            }
            set
            {
                _connection.Password = value;
            }
        }

        #endregion

        #region Database Logic

        /// <summary>
        /// Property accessor for the database logic.
        /// </summary>
        public string Database
        {
            get
            {
                return _connection.Database;
            }
            set
            {
                // Like Server, changes go straight into _connection without notification.
                if (_connection != null && value != _connection.Database)
                {
                    _connection.Database = value;
                }
            }
        }

        /// <summary>
        /// Property accessor for the databases that show up in the combobox.
        /// </summary>
        public string[] Databases
        {
            get
            {
                // A fresh copy on each call; the setter ignores input.
                return _databases.ToArray();
            }
            set
            {
                //Nothing.
            }
        }

        #region LoadDatabases Command

        /// <summary>
        /// Load databases command.
        /// </summary>
        public ICommand LoadDatabasesCommand
        {
            get
            {
                return new RelayCommand
                ((o) => 
                    {
                        LoadDatabases();
                    }
                );
            }
        }

        /// <summary>
        /// Fires when the load databases button is clicked.
        /// </summary>
        private void LoadDatabases()
        {
            // The connection string holds only the server and credentials, with no catalog, so the
            // login's default database is used and GetSchema("Databases") lists every database the
            // server returns. On success the sorted names replace the combo box list; on failure a
            // message box is shown and the list is unchanged.
            if (_connection != null)
            {
                ArcObjectsUtilitiesClass.ShowWaitCursor();

                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                // A null server becomes an empty DataSource, so Open fails and the error appears
                // in the message box.
                builder.DataSource = _connection.Server ?? string.Empty;
                if (_connection.AuthenticationType == AuthenticationType.WindowsAuthentication)
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.UserID = _connection.Username ?? string.Empty;
                    builder.Password = _connection.Password ?? string.Empty;
                }

                SqlConnection conn = new SqlConnection(builder.ConnectionString);

                List<string> databases = new List<string>();

                try
                {
                    conn.Open();     

                    DataView view = conn.GetSchema("Databases").DefaultView;
                    // Sorting the DataView orders the names alphabetically, e.g. master, model,
                    // msdb, tempdb.
                    view.Sort = "database_name";
                    for (int i = 0; i < view.Count; i++)
                    {
                        DataRow row = view[i].Row;
                        databases.Add(row[@"database_name"].ToString());
                    }

                    _databases = databases;
                    OnPropertyChanged("Databases");
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(@"SQL Server responded with an error: " + ex.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // The cursor is restored and the connection closed whether or not the query
                    // succeeded.
                    ArcObjectsUtilitiesClass.ShowDefaultCursor();
                    conn.Close();
                }
            }
        }

        #endregion

        #endregion

        #region ConnectionFile Logic

        /// <summary>
        /// Property accessor for the ConnnectionFile.File property.
        /// </summary>
        public string ConnectionFile
        {
            get
            {
                return _connection.File;
            }
            set
            {
                try
                {
                    // Relative paths become absolute against the current directory; null or empty
                    // is stored as is. An invalid path throws, which is swallowed, leaving the old
                    // value with no notification.
                    _connection.File = string.IsNullOrEmpty(value) ? value : Path.GetFullPath(value);
                    OnPropertyChanged("ConnectionFile");
                }
                catch
                {
                }
            }
        }

        #region Browse Command

        /// <summary>
        /// Launch browse dialog window.
        /// </summary>
        public ICommand FileCommand
        {
            get
            {
                if (_fileCommand == null)
                {
                    // Disabled whenever an existing file is being edited.
                    _fileCommand = new RelayCommand(FileCommandClicked, (param) => (CanBrowseFile));
                }

                return _fileCommand;
            }
        }

        private bool CanBrowseFile
        {
            get { return _canChangeFile; }
        }

        /// <summary>
        /// Fires when the browse for connection file button is clicked.
        /// </summary>
        /// <param name="param"></param>
        private void FileCommandClicked(object param)
        {
            // The starting folder is chosen in priority order: the parent directory, then the
            // current file's folder, then none. With no parent directory and a file at
            // C:\data\site, the dialog opens in C:\data with "site" filled in.
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = Properties.Resources.FileExtension;
            dlg.Filter = @"Connection files (*." + dlg.DefaultExt + @")|*." + dlg.DefaultExt;

            if (!string.IsNullOrEmpty(_parentDirectory))
            {
                dlg.InitialDirectory = _parentDirectory;
                if (!string.IsNullOrEmpty(_connection.File))
                {
                    dlg.FileName = Path.GetFileName(_connection.File);
                }
            }
            else if (string.IsNullOrEmpty(_connection.File))
            {
                dlg.InitialDirectory = string.Empty;
            }
            else
            {
                dlg.InitialDirectory = Path.GetDirectoryName(_connection.File);
                dlg.FileName = Path.GetFileName(_connection.File);                
            }

            // ShowDialog returns a nullable bool that is true only when the user confirms a file
            // name.
            if (dlg.ShowDialog().Value)
            {
                // Goes through the property so the path is made absolute and the change is
                // announced.
                ConnectionFile = dlg.FileName;
            }
        }

        #endregion

        #endregion

        #region IDataErrorInfo

        /// <summary>
        /// Error
        /// </summary>
        public string Error
        {
            get
            {
                // Whole-object validation is delegated to _connection.
                return _connection.Error;
            }
        }

        /// <summary>
        /// Invokes the error validation on the specified column.
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public string this[string columnName]
        {
            get
            {
                try
                {
                    // The column name is passed unchanged to _connection's indexer.
                    string error = _connection[columnName];

                    // Force the UI to update enabled/disabled buttons especially for the create button.
                    CommandManager.InvalidateRequerySuggested();

                    return error;
                }
                catch (Exception ex)
                {
                    // The exception's message is shown as the field's validation error instead of
                    // breaking the binding.
                    return ex.Message;
                }
            }
        }

        #endregion
    }
}
